/*
 * Checks the serial ports once a second on a background task for one whose bus description is "SAM
 * 1", and keeps SAM_Communication.Detector in step with it. When the port disappears, the detector
 * is destroyed. When a new or different port appears, a fresh SAM_Communication must connect and
 * read its configuration before it becomes the detector. OnDetectDeviceChange fires after each
 * change, and StartFind and StopFind control the loop through a shared cancellation source.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

using PInvokeSerialPort;


namespace SAM1.Communication
{
    static class SAM_Finder
    {
        internal delegate void OnDetectDeviceDelegateChange();
        internal static event OnDetectDeviceDelegateChange OnDetectDeviceChange;
        private static readonly string DEVICE_DESCRIPTION = "SAM 1";
        static CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
        static Task searchTask = null;

        private static string GetUSBDevices()
        {
            List<Win32DeviceMgmt.DeviceInfo> devList = Win32DeviceMgmt.GetAllCOMPorts();
            if (devList == null || devList.Count == 0)
            {
                return null;
            }

            if (App.isDebugMode)
            {
                Trace.WriteLine("\nSAM_Finder.GetUSBDevices: Found device count: " + devList.Count.ToString());

            }

            for (int i = 0; i < devList.Count; i++)
            {
                if (App.isDebugMode)
                {
                    Trace.WriteLine($"COM: {devList[i].name} Bus magistral name: {devList[i].bus_description}");

                }


                // Exact, case-sensitive match; when several ports match, the first one listed is
                // returned.
                if (devList[i].bus_description == DEVICE_DESCRIPTION)
                {
                    return devList[i].name;
                }
            }
            return null;

        }

        public static void StartFind()
        {
            if (searchTask != null)
            {
                StopFind();
            }
            _cancellationTokenSource = new CancellationTokenSource();

            searchTask = Task.Run(() =>
            {
                while (!_cancellationTokenSource.IsCancellationRequested)
                {
                    string comName = GetUSBDevices();

                    // With no device, an existing detector is torn down and listeners are told.
                    // With no detector, nothing happens, so the event fires once per removal.
                    if (string.IsNullOrEmpty(comName))
                    {
                        if (SAM_Communication.Detector != null)
                        {
                            SAM_Communication.DestroyDetector();
                            OnDetectDeviceChange?.Invoke();
                        }
                    }
                    else
                    {
                        // Also reconnects when the device has moved to another port, or when the
                        // detector was destroyed elsewhere, such as after SaveConfiguration resets
                        // the device.
                        if (SAM_Communication.Detector == null || SAM_Communication.Detector.ComPortName != comName)
                        {
                            if (SAM_Communication.Detector != null)
                            {
                                SAM_Communication.DestroyDetector();
                            }


                            SAM_Communication newDetector = new SAM_Communication();
                            // Connecting includes reading the configuration. A port that opens but
                            // does not answer is discarded without raising the event and is tried
                            // again on the next pass.
                            if (newDetector.TryConnectToPort(comName))
                            {
                                SAM_Communication.Detector = newDetector;
                                OnDetectDeviceChange?.Invoke();
                            }
                            else
                            {
                                newDetector.Dispose();
                                newDetector = null;
                            }
                        }

                    }
                    // This one-second wait does not observe the token, so StopFind can block for
                    // up to that long plus any connect attempt in progress.
                    Task.Delay(1000).Wait();
                }
            });
        }
        public static void StopFind()
        {
            try
            {
                // Exceptions are swallowed, including the one thrown when no search task is
                // running.
                _cancellationTokenSource.Cancel();
                searchTask.Wait();
                searchTask.Dispose();
                searchTask = null;
            }
            catch (Exception)
            {
            }
        }
    }
}
