/*
 * Keeps the application and its firmware package up to date from an update server, and writes
 * firmware to a board. init reads the version of the unpacked package in the local URF folder.
 * Then, on a background task, it asks the server for the application version, announced through
 * OnNewSoftwareFound, and for the package version, which it downloads and unpacks when it differs.
 * Each package's info.txt is parsed into the shared InfoAboutURF, which the update window uses to
 * find a board's file. DetectBootMode and UpdateHex run a command-line tool expected beside the
 * executable to find a board in boot mode and write a file to it.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;

using Newtonsoft.Json;



namespace SAM1.Communication 
{
    class NewVersionDownloader
    {
        /// <summary>
        /// Fetched with "&amp;version=true" for the version text only and without it for the file
        /// itself; firmwarePath follows the same pattern.
        /// </summary>
        private const string softwarePath = "https://updates.example/download.php?grupa=SAM1";
        private const string firmwarePath = "https://updates.example/download.php?grupa=SAM1Firmware";
        /// <summary>
        /// Version of the package in localURFDirectory, or null when there is none; after a network
        /// install it holds the server's reply, not the text in info.txt.
        /// </summary>
        public static string localFirmvareFileVersion;

        /// <summary>
        /// The local check runs on the caller's thread, so handlers attached before init see its
        /// result; the network checks follow on a task, application first, and their return values
        /// are discarded.
        /// </summary>
        public static void init()
        {
            tryCheckLocalFileVerion();
            Task tsk = new Task(() =>
            {
                Task.Delay(1000).Wait();
                tryCheckedNewVersionApplicationOnNetwork();
                tryCheckedNewVersionFirmwareOnNetwork();
            });
            tsk.Start();
        }

        

        static string localURFFile
        {
            get
            {
                return App.localDirectoryData + "sam1.urf";
            }
        }

        /// <summary>
        /// Ends with a separator because file names are appended to it by plain concatenation.
        /// </summary>
        public static string localURFDirectory
        {
            get
            {
                return App.localDirectoryData + "URF" + Path.DirectorySeparatorChar;
            }
        }

        static string tempURTDirectory
        {
            get
            {
                return Path.GetTempPath() + "SAM1_URF_Unpack" + Path.DirectorySeparatorChar;
            }
        }

        static string tempURFPath
        {
            get
            {
                return Path.GetTempPath() + "sam1.urf";
            }
        }

        /// <summary>
        /// Compares the whole response body with App.AppVersion by exact string equality, without
        /// trimming or ordering, so any difference, an older server version included, counts as
        /// new. Returns the server version after raising OnNewSoftwareFound, or null when it
        /// matches or the request fails; all exceptions are swallowed.
        /// </summary>
        public static string tryCheckedNewVersionApplicationOnNetwork(bool mustReadFromSerwer = false)
        {
            WebRequest webRequest = null;
            WebResponse webResponse = null;
            StreamReader streamReader = null;
            string newVersion = null;
            try
            {
                webRequest = WebRequest.Create(softwarePath + "&version=true");
                webResponse = webRequest.GetResponse();

                streamReader = new StreamReader(webResponse.GetResponseStream());

                newVersion = streamReader.ReadToEnd();
                if (!App.AppVersion.Equals(newVersion))
                {
                    if (OnNewSoftwareFound != null)
                    {
                        OnNewSoftwareFound(newVersion);
                    }
                }
                else
                {
                    newVersion = null;
                }
            }
            catch (Exception)
            {

            }

            // Cleanup sits after the catch so it runs on success and failure alike.
            if (streamReader != null)
            {
                streamReader.Close();
                streamReader.Dispose();
                streamReader = null;
            }

            if (webResponse != null)
            {
                webResponse.Close();
                webResponse.Dispose();
                webResponse = null;
            }

            if (webRequest != null)
            {
                webRequest = null;
            }
            return newVersion;
        }

        static string tempApplicationUpdatePath
        {
            get
            {
                return Path.GetTempPath() + "sam1_update.exe";
            }
        }

        public static event onNewSoftwareFound OnNewSoftwareFound;

        public delegate void onNewSoftwareFound(string newVersion);

        public static event onNewSoftwareDownloadProgres OnDownloadProgress;

        public delegate void onNewSoftwareDownloadProgres(int percent);

        public static event onNewSoftwareDownloadEnd OnDownloadEnd;

        public delegate void onNewSoftwareDownloadEnd(bool ok, string errorText);

        /// <summary>
        /// Returns true once the download has started, not when it ends; the outcome comes later
        /// through OnDownloadEnd and progress through OnDownloadProgress. The client stays
        /// undisposed until the completion handler disposes it.
        /// </summary>
        public static bool DownloadNewVersionApplication()
        {
            try
            {
                WebClient webClient = new WebClient();
                webClient.DownloadProgressChanged += new DownloadProgressChangedEventHandler(MyWebClient_DownloadProgressChanged);
                webClient.DownloadFileCompleted += new AsyncCompletedEventHandler(MyWebClient_DownloadFileCompleted);
                webClient.DownloadFileAsync(new Uri(softwarePath), tempApplicationUpdatePath);
                return true;
            }
            catch (Exception e)
            {
                if (File.Exists(tempApplicationUpdatePath))
                {
                    File.Delete(tempApplicationUpdatePath);
                }
            }
            return false;
        }

        /// <summary>
        /// On success OnDownloadEnd gets true and the installer path in its errorText argument;
        /// otherwise it gets false and the error message.
        /// </summary>
        static void MyWebClient_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            ((WebClient)sender).Dispose();
            try
            {
                if (e.Cancelled)
                {
                    if (OnDownloadEnd != null)
                    {
                        OnDownloadEnd(false, e.Error.Message);
                    }
                    return;
                }

                if (e.Error != null)
                {
                    if (OnDownloadEnd != null)
                    {
                        OnDownloadEnd(false, e.Error.Message);
                    }
                    return;
                }

                if (File.Exists(tempApplicationUpdatePath))
                {
                    if (OnDownloadEnd != null)
                    {
                        OnDownloadEnd(true, tempApplicationUpdatePath);
                    }
                }
            }
            catch (Exception ex)
            {
                if (OnDownloadEnd != null)
                {
                    OnDownloadEnd(false, ex.Message);
                }
            }
        }

        static void MyWebClient_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            if (OnDownloadProgress != null)
            {
                OnDownloadProgress(e.ProgressPercentage);
            }
        }


        public static event onNewFirmvareDownload OnNewFirmvareDownload;

        public delegate void onNewFirmvareDownload();

        /// <summary>
        /// Raises OnNewFirmvareDownload for a null version too, so subscribers also learn that no
        /// usable package is present.
        /// </summary>
        private static void SetLocalFirmvareVersion(string newVersion)
        {
            localFirmvareFileVersion = newVersion;
            if (OnNewFirmvareDownload != null)
            {
                OnNewFirmvareDownload();
            }
        }

        /// <summary>
        /// Holds the result of the latest checkFileVerion call, whichever folder it read; after a
        /// successful UnpackUrf it describes localURFDirectory, as that folder is checked last.
        /// </summary>
        public static infoJson InfoAboutURF { get; set; }

        /// <summary>
        /// The folder path must end with a separator. A missing folder or file returns null early
        /// and leaves InfoAboutURF unchanged; unreadable JSON sets it to null.
        /// </summary>
        static string checkFileVerion(string directory)
        {
            if (!Directory.Exists(directory ) || !File.Exists(directory + "info.txt"))
            {
                return null;
            }

            try
            {
                InfoAboutURF = JsonConvert.DeserializeObject<infoJson>(File.ReadAllText(directory + "info.txt"));
            }
            catch (Exception)
            {
                InfoAboutURF = null;
            }

            if (InfoAboutURF == null)
            {
                return null;
            }
            return InfoAboutURF.SoftVersion;
        }

        /// <summary>
        /// Shape of info.txt: SoftVersion acts as the package version, and SAM1 has one entry per
        /// board revision naming its file relative to the package root.
        /// </summary>
        public class infoJson
        {
            public string SoftVersion { get; set; }
            public string DataVersion { get; set; }
            public infoJson_SAM1[] SAM1 { get; set; }
        }

        public class infoJson_SAM1
        {
            public DateTime BuildTime { get; set; }
            public Int32 PCBVersion {get; set;}
            public string FileName { get; set; }
        }

        /// <summary>
        /// A local folder without a readable version is deleted whole, so afterwards the folder
        /// exists only if its info.txt yielded a version.
        /// </summary>
        static void tryCheckLocalFileVerion()
        {
            var local_file_version = checkFileVerion(localURFDirectory);
            if (String.IsNullOrEmpty(local_file_version) && Directory.Exists(localURFDirectory))
            {
                Directory.Delete(localURFDirectory, true);
            }
            SetLocalFirmvareVersion(local_file_version);
        }

        /// <summary>
        /// Installs only when the server's reply differs from localFirmvareFileVersion or the local
        /// folder is missing. For example, server "7" with local "7" and the folder present does
        /// nothing, while the same pair without the folder downloads again. An empty reply is
        /// ignored. Returns the installed version, or null when the versions match or the install
        /// fails.
        /// </summary>
        public static string tryCheckedNewVersionFirmwareOnNetwork(bool mustReadFromSerwer = false)
        {
            WebRequest webRequest = null;
            WebResponse webResponse = null;
            StreamReader streamReader = null;
            string newFileVerion = null;
            try
            {
                webRequest = WebRequest.Create(firmwarePath + "&version=true");
                webResponse = webRequest.GetResponse();

                streamReader = new StreamReader(webResponse.GetResponseStream());

                newFileVerion = streamReader.ReadToEnd();

                if (newFileVerion == localFirmvareFileVersion && Directory.Exists(localURFDirectory))
                {
                    newFileVerion = null;
                }

                if (!String.IsNullOrEmpty(newFileVerion))
                {
                    if (DownloadNewVersionFirmware())
                    {
                        SetLocalFirmvareVersion(newFileVerion);
                    }
                    else
                    {
                        newFileVerion = null;
                        // Re-reading the folder resets the version to what survived, which is null
                        // when UnpackUrf removed the live folder.
                        tryCheckLocalFileVerion();
                    }
                }
            }
            catch (Exception)
            {

            }

            if (streamReader != null)
            {
                streamReader.Close();
                streamReader.Dispose();
                streamReader = null;
            }

            if (webResponse != null)
            {
                webResponse.Close();
                webResponse.Dispose();
                webResponse = null;
            }

            if (webRequest != null)
            {
                webRequest = null;
            }
            return newFileVerion;
        }

        /// <summary>
        /// Downloads synchronously, blocking the calling task, and succeeds only if UnpackUrf
        /// accepts the archive.
        /// </summary>
        private static bool DownloadNewVersionFirmware()
        {
            try
            {
                using (WebClient webClient = new WebClient())
                {
                    webClient.DownloadFile(new Uri(firmwarePath), tempURFPath);
                }
                if (UnpackUrf(tempURFPath))
                {
                    return true;
                }
            }
            catch (Exception e)
            {
                if (File.Exists(tempURFPath))
                {
                    File.Delete(tempURFPath);
                }
            }
            return false;
        }



        /// <summary>
        /// Extracts first into a scratch folder and validates there, so a broken archive is
        /// rejected before the current localURFDirectory is deleted; only then is the live folder
        /// replaced and validated again. Folders are emptied before extraction because
        /// ZipFile.ExtractToDirectory will not overwrite existing files. Cleanup deletes
        /// tempURFPath, whatever path was passed in.
        /// </summary>
        internal static bool UnpackUrf(string urfPath)
        {
            bool isOk = true;
            try
            {
                if (Directory.Exists(tempURTDirectory))
                {
                    Directory.Delete(tempURTDirectory, true);
                }

                ZipFile.ExtractToDirectory(urfPath, tempURTDirectory);
                
                // This also loads InfoAboutURF from the scratch copy.
                isOk = IsUnzipSuccessful(tempURTDirectory);
                Directory.Delete(tempURTDirectory, true);
            }
            catch (Exception e)
            {
                isOk = false;
            }

            if (!isOk)
            {
                if (File.Exists(tempURFPath))
                {
                    File.Delete(tempURFPath);
                }

                if (Directory.Exists(tempURTDirectory))
                {
                    Directory.Delete(tempURTDirectory, true);
                }
                return false;
            }

            try
            {
                if (Directory.Exists(localURFDirectory))
                {
                    Directory.Delete(localURFDirectory, true);
                }
                Directory.CreateDirectory(localURFDirectory);
                ZipFile.ExtractToDirectory(urfPath, localURFDirectory);

                // Checked again because WindowUpdate reads this folder; InfoAboutURF now describes
                // it.
                isOk = IsUnzipSuccessful(localURFDirectory);


                if (File.Exists(tempURFPath))
                {
                    File.Delete(tempURFPath);
                }

                if (!isOk)
                {
                    if (Directory.Exists(tempURTDirectory))
                    {
                        Directory.Delete(tempURTDirectory, true);
                    }
                    // A live folder that fails validation is removed, leaving no local package
                    // rather than an incomplete one.
                    Directory.Delete(localURFDirectory, true);
                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                Directory.Delete(localURFDirectory, true);
            }

            if (File.Exists(tempURFPath))
            {
                File.Delete(tempURFPath);
            }

            if (Directory.Exists(tempURTDirectory))
            {
                Directory.Delete(tempURTDirectory, true);
            }

            return false;
        }

        /// <summary>
        /// Accepts a folder when info.txt yields a non-empty version and every file named in SAM1
        /// exists. An empty SAM1 passes, while a missing one makes the loop throw, which
        /// UnpackUrf's catch blocks count as failure.
        /// </summary>
        static bool IsUnzipSuccessful(string unzipDirectory)
        {
            if (String.IsNullOrEmpty(checkFileVerion(unzipDirectory)))
            {
                return false;
            }

            foreach (var pcb in InfoAboutURF.SAM1)
            {
                if (!File.Exists(unzipDirectory + pcb.FileName))
                {
                    return false;
                }
            }
            return true;
        }

        static string stmPath
        {
            get
            {
                return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\STM_Update\\bin\\STM32_Programmer_CLI.exe";
            }
        }

        /// <summary>
        /// Returns null when the tool cannot be run, and an empty string when no device is listed
        /// or the tool did not start. Otherwise it returns the text after the first colon on the
        /// first line starting with "Device Index", so "  Device Index : USB1" gives "USB1".
        /// WindowUpdate treats these three results as error, retry and go.
        /// </summary>
        public static string DetectBootMode()
        {
            ProcessStartInfo si;
            Process listSTLink;
            try
            {
                listSTLink = new Process();
                si = new ProcessStartInfo();
                si.WindowStyle = ProcessWindowStyle.Hidden;
                si.CreateNoWindow = true;

                si.FileName = stmPath;
                si.Arguments = "-l USB";
                si.RedirectStandardOutput = true;
                si.UseShellExecute = false;
                listSTLink.StartInfo = si;

                bool started = listSTLink.Start();

                if (started)
                {
                    // Output is read to the end before WaitForExit so the tool cannot stall on a
                    // full output pipe.
                    var txt = listSTLink.StandardOutput.ReadToEnd();
                    listSTLink.WaitForExit();   

                    listSTLink.Close();
                    string[] lines = txt.Split(new[] { '\n' }, System.StringSplitOptions.RemoveEmptyEntries);

                    for(int i = 0; i < lines.Length; ++i)
                    {
                        if(lines[i].Trim().StartsWith("Device Index"))
                        {
                            return lines[i].Trim().Split(':')[1].Trim();
                        }
                    }
                }
            }
            catch (Exception)
            {
                return null;
            }
            return String.Empty;
        }

        /// <summary>
        /// Blocks until the tool exits and returns true only for exit code 0; an empty path or any
        /// exception gives false. Double quotes are stripped so the port and path each stay inside
        /// their quoted argument.
        /// </summary>
        public static bool UpdateHex(string portName, string hexFilePath)
        {
            try
            {
                if(String.IsNullOrEmpty(hexFilePath))
                {
                    return false;
                }
                string arguments = "-c port=\"" + (portName ?? String.Empty).Replace("\"", String.Empty) + "\" -w \"" + hexFilePath.Replace("\"", String.Empty) + "\" -v -s";
                var startInfo = new ProcessStartInfo(stmPath, arguments);
                startInfo.UseShellExecute = false;
                using (var process = Process.Start(startInfo))
                {
                    process.WaitForExit();
                    // The tool exits with a non-zero code when it cannot flash or verify the file.
                    return process.ExitCode == 0;
                }
            }
            catch (Exception e)
            {

            }
            return false;
        }
    }
}
