/*
 * Supplies WPF validation rules for the configuration fields. Each Validate checks the bound value
 * and returns either ValidResult or a failure carrying a localized message from the resources.
 * Host-type fields accept an IP address or any name Uri.CheckHostName recognises. The port must be
 * a number from 1000 to 3000, and the PIN must be numeric text of at least four characters. The
 * serial number is checked through SerialNumberManager.
 */
using SAM1.Properties;
using SerialNumberManager;
using System;
using System.Globalization;
using System.Net;
using System.Windows.Controls;

namespace SAM1.Controls
{
    /// <summary>
    /// Walidacja adresu serwera MQTT
    /// </summary>
    public class MQTTAdressValidator : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            if (!(value is string) || string.IsNullOrEmpty((string)value) || (!IPAddress.TryParse(value.ToString(), out _) && Uri.CheckHostName(value.ToString()) == UriHostNameType.Unknown))
            {
                return new ValidationResult(false, Resources.MQTTSerwerValidationInfo);
            }
            return ValidationResult.ValidResult;
        }
    }
    /// <summary>
    /// Walidacja nazwy punktu dostępowego APN
    /// </summary>
    public class APNValidator : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            // Uses the same test as the MQTT server rule, so an APN must also read as an IP
            // address or a DNS-style name.
            if (!(value is string) || string.IsNullOrEmpty((string)value) || (!IPAddress.TryParse(value.ToString(), out _) && Uri.CheckHostName(value.ToString()) == UriHostNameType.Unknown))
            {
                return new ValidationResult(false, Resources.APNValidationInfo);
            }
            return ValidationResult.ValidResult;
        }
    }

    /// <summary>
    /// Walidacja portu MQTT
    /// </summary>
    public class MQTTPortValidation : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            int parsedValue;
            // Text that parses as an int is range-checked with both ends inclusive: 1000 and 3000
            // pass, while 999 and 3001 fail. Non-numeric text fails at the parse, before the range
            // is looked at.
            if (value == null || !int.TryParse(value.ToString(), out parsedValue) || parsedValue < 1000 || parsedValue > 3000)
            {
                return new ValidationResult(false, Resources.MQTTPortValidateInfo);
            }
            return ValidationResult.ValidResult;
        }
    }
    /// <summary>
    /// Walidacja kodu PIN
    /// </summary>
    public class PINValidation : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            // Length is checked before parsing, so "123" fails on length while "0123" passes. Text
            // too large for an int, such as ten nines, fails the parse.
            if (value == null || (value.ToString().Length < 4) || !int.TryParse(value.ToString(), out _))
            {
                return new ValidationResult(false, Resources.PINValidateInfo);
            }
            return ValidationResult.ValidResult;
        }
    }

    /// <summary>
    /// Walidacja nazwy użytkownika MQTT
    /// </summary>
    public class MQTTUserValidator : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            if (!(value is string) || string.IsNullOrEmpty((string)value))
            {
                return new ValidationResult(false, Resources.MQTTUserValidationInfo);
            }
            return ValidationResult.ValidResult;
        }
    }

    /// <summary>
    /// Walidacja hasła użytkownika MQTT
    /// </summary>
    public class MQTTPasswordValidator : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {            
            // Accepts every value, including null and empty text.
            return ValidationResult.ValidResult;            
        }
    }

    public class SNValidator  : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            if (value == null ) return new ValidationResult(false, Resources.SNValidationError);
            SerialNumberManager.SerialNumberManager serialNumberManager = SerialNumberManager.SerialNumberManager.Create();
            // A value passes either as an initial serial-number format or as a complete valid
            // serial number. The error is returned only when both checks fail.
            return serialNumberManager.IsInitialSerialNumberFormatValid(value.ToString())
                ? ValidationResult.ValidResult
                : serialNumberManager.IsSerialNumberValid(value.ToString())
                ? ValidationResult.ValidResult
                : new ValidationResult(false, Resources.SNValidationError);
        }
    }
}
