using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using System.Web.Script.Serialization;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Collections;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace OxygenOpen
{
    class Program
    {
        /// <summary>
        /// Access rights for OpenProcess; only QueryLimitedInformation is requested in this class.
        /// </summary>
        [Flags]
        private enum ProcessAccessFlags : uint
        {
            All = 0x001F0FFF,
            Terminate = 0x00000001,
            CreateThread = 0x00000002,
            VMOperation = 0x00000008,
            VMRead = 0x00000010,
            VMWrite = 0x00000020,
            DupHandle = 0x00000040,
            SetInformation = 0x00000200,
            QueryInformation = 0x00000400,
            QueryLimitedInformation = 0x00001000,
            Synchronize = 0x00100000
        }

        [DllImport("kernel32.dll")]
        static extern bool QueryFullProcessImageName(IntPtr hprocess, int dwFlags, StringBuilder lpExeName, out int size);

        [DllImport("kernel32.dll")]
        static extern IntPtr OpenProcess(ProcessAccessFlags dwDesiredAccess, [MarshalAs(UnmanagedType.Bool)] bool bInheritHandle, int dwProcessId);

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        static extern bool CloseHandle(IntPtr hHandle);

        /// <summary>
        /// Main compares these with ordinal, case-sensitive Equals against Path.GetExtension, so
        /// ".CLOUDX" does not match.
        /// </summary>
        private static readonly String CLOUD_FILE_EXTENSION = ".cloudx";
        private static readonly String CLOUD_FOLDER_EXTENSION = ".cloudfx";
        private static readonly String SPACE_FOLDER_EXTENSION = ".space";
        private static readonly String CLOUD_INVITE_FILE_EXTENSION = ".cloudinvite";
        /// <summary>
        /// Subkeys read under HKLM; the Oxygen key gets a " label" suffix for every product label
        /// except prod.
        /// </summary>
        private static readonly String WELDERIX_INSTALLATION_PATH_REG_KEY = @"SOFTWARE\welderix";
        private static readonly String OXYGEN_INSTALLATION_PATH_REG_KEY = @"SOFTWARE\Oxygen Enterprise";
        private static readonly String TESTMULE_INSTALLATION_PATH_REG_KEY = @"SOFTWARE\testmule";
        private static readonly String INSTALLATION_PATH_KEY = "InstallationPath";

        /// <summary>
        /// Holds the appId and idPath read from a .welderix JSON file, plus the full path where
        /// that file was found.
        /// </summary>
        private class TrackingFileData
        {
            public readonly String appId;
            public readonly String idPath;
            public readonly String trackingFilePath;

            public TrackingFileData(String appId, String idPath, String trackingFilePath)
            {
                this.appId = appId;
                this.idPath = idPath;
                this.trackingFilePath = trackingFilePath;
            }
        }

        /// <summary>
        /// Missing appId or idPath keys, or malformed JSON, throw here and are caught by Main's
        /// handler.
        /// </summary>
        private static TrackingFileData GetTrackingFileDataFromPath(String folderPath)
        {
            // This walks up from the given folder to the filesystem root. Path.GetDirectoryName
            // returns null at a root, which ends the loop, and the nearest .welderix file wins.
            while (folderPath != null && !"".Equals(folderPath)) {
                String filePath = Path.Combine(folderPath, ".welderix");
                if (File.Exists(filePath)) {
                    using (StreamReader reader = new StreamReader(filePath)) {
                        String fileContent = reader.ReadToEnd();
                        JavaScriptSerializer serializer = new JavaScriptSerializer();
                        Dictionary<String, String> fileData = serializer.Deserialize<Dictionary<String, String>>(fileContent);
                        return new TrackingFileData(fileData["appId"], fileData["idPath"], filePath);
                    }
                }
                folderPath = Path.GetDirectoryName(folderPath);
            }

            return null;
        }

        /// <summary>
        /// Reads %userprofile%\.welderix\.oreg, a JSON object keyed by appId whose entries hold a
        /// "nonpersistent" port, e.g. {"current":{"nonpersistent":53421}} gives 53421 for
        /// "current". A missing file, a missing key or a value that is not an int gives 0, and
        /// callers treat 0 as meaning nothing to send.
        /// </summary>
        private static int GetNonPersistentPort(String appId)
        {
            String userProfilePath = Environment.GetEnvironmentVariable("userprofile");
            String otherInstancesFilePath = Path.Combine(Path.Combine(userProfilePath, ".welderix"), ".oreg");

            if (!File.Exists(otherInstancesFilePath)) {
                return 0;
            }

            try {
                using (StreamReader reader = new StreamReader(otherInstancesFilePath)) {
                    String fileContent = reader.ReadToEnd();
                    JavaScriptSerializer serializer = new JavaScriptSerializer();
                    Dictionary<string, object> instance = serializer.Deserialize<Dictionary<String, Object>>(fileContent);
                    Dictionary<string, object> instanceInfo = (Dictionary<String, Object>)instance[appId];
                    return (int)instanceInfo["nonpersistent"];
                }
            } catch (Exception) {
                return 0;
            }
        }

        /// <summary>
        /// The file holds "link;port", e.g. "abc;40000" sends "10:::abc\n" (or code 11) to port
        /// 40000. Content with any other number of ';' parts is ignored, and a non-numeric port
        /// throws to Main.
        /// </summary>
        private static void HandleCloudInviteFile(String cloudInviteFilePath, bool isWelderixFolder)
        {
            using (StreamReader reader = new StreamReader(cloudInviteFilePath)) {
                String fileContent = reader.ReadToEnd();
                String[] cloudInviteFileContents = fileContent.Split(';');
                if (cloudInviteFileContents.Length == 2) {
                    // Send an invite link message back to the welderix process.
                    int port = Convert.ToInt32(cloudInviteFileContents[1]);
                    String inviteLink = cloudInviteFileContents[0];
                    if (port != 0) {
                        // Message code 11 is for a welderix folder and 10 for anything else.
                        SendMessage(port, String.Format("{0}:::{1}\n", isWelderixFolder ? 11 : 10, inviteLink));
                    }
                }
            }
        }

        /// <summary>
        /// Returns "" when the process cannot be opened or the query fails; the finally block
        /// closes the handle even on the successful return.
        /// </summary>
        private static string GetExecutablePathAboveVista(int dwProcessId)
        {
            StringBuilder fileNameBuilder = new StringBuilder(4096);
            IntPtr hprocess = OpenProcess(ProcessAccessFlags.QueryLimitedInformation, false, dwProcessId);
            if (hprocess != IntPtr.Zero)
            {
                try
                {
                    int lpdwSize = fileNameBuilder.Capacity;
                    if (QueryFullProcessImageName(hprocess, 0, fileNameBuilder, out lpdwSize))
                    {
                        return fileNameBuilder.ToString();
                    }
                }
                finally
                {
                    CloseHandle(hprocess);
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Climbs from the executable's folder, skipping folders whose name does not contain
        /// hiddenProductFolderName. The first folder that does decide the result: it returns the
        /// first line of product.conf there, or "" if that file is absent. Example:
        /// ...\.oxygen-ent\bin\oxygenapp.exe skips bin, then reads "beta" from
        /// .oxygen-ent\product.conf.
        /// </summary>
        private static String GetProductFromBinaryPath(String hiddenProductFolderName, String binaryPath)
        {
            // An empty path, from a process that cannot be opened, has no folder to climb.
            String folderPath = string.Empty.Equals(binaryPath) ? null : Path.GetDirectoryName(binaryPath);

            while (folderPath != null && !string.Empty.Equals(folderPath))
            {
                if (!Path.GetFileName(folderPath).Contains(hiddenProductFolderName))
                {
                    folderPath = Path.GetDirectoryName(folderPath);
                    continue;
                }

                if (!File.Exists(Path.Combine(folderPath, "product.conf")))
                {
                    break;
                }

                using (StreamReader productConfReader = new StreamReader(Path.Combine(folderPath, "product.conf")))
                {
                    return productConfReader.ReadLine().TrimEnd().Replace("\r\n", "").Replace("\n", "").Replace("\r", "");
                }
            }
            return string.Empty;
        }

        // Returns true if oxygen was launched. 
        private static Boolean LaunchOxygenEnterpriseIfNeeded(String appId)
        {
            // The label is the text after the first '-', lowercased, e.g. "Oxygen-Beta" gives
            // "beta"; an id with no '-' throws, and the caller's catch absorbs it.
            String appLabel = appId.Split('-')[1].ToLower();
            Process[] processes = Process.GetProcessesByName("oxygenapp");

            foreach (Process process in processes)
            {
                // A running oxygenapp whose product.conf names this label means the app is already
                // up, so nothing is started.
                if (appLabel.Equals(GetProductFromBinaryPath(".oxygen-ent", GetExecutablePathAboveVista(process.Id))))
                {
                    return false;
                }
            }

            // "prod" maps to the base key; "beta" maps to SOFTWARE\Oxygen Enterprise beta.
            String productLabel = "prod".Equals(appLabel) ? "" : string.Format(" {0}", appLabel);
            String installationPath = GetInstallationPath(String.Format("{0}{1}", OXYGEN_INSTALLATION_PATH_REG_KEY, productLabel));
            if (installationPath != null)
            {
                // Returning true makes the caller wait 5 seconds before continuing.
                Process.Start(Path.Combine(installationPath, "Oxygen Enterprise.exe"));
                return true;
            }

            return false;
        }

        /// <summary>
        /// Checks are case-sensitive substring tests made in order. Each process check is part of
        /// its branch condition, so a welderix id whose app is already running falls through to the
        /// Oxygen and testmule checks.
        /// </summary>
        private static void LaunchWelderixIfNecessary(String appId)
        {
            try {
                // Special case for "source" branch
                if ((appId == null) || appId.Contains("source"))
                    return;

                bool shouldSleep = false;
                // We need welderix
                if (appId.Contains("welderix") && Process.GetProcessesByName("odriveapp").Length == 0) {
                    String installationPath = GetInstallationPath(WELDERIX_INSTALLATION_PATH_REG_KEY);
                    if (installationPath != null) {
                        Process.Start(Path.Combine(installationPath, "welderix.exe"));
                        shouldSleep = true;
                    }
                }

                // We need oxygen
                else if (appId.Contains("Oxygen")) {
                    shouldSleep = LaunchOxygenEnterpriseIfNeeded(appId);
                }

                // We need testmule
                else if (appId.Contains("testmule") && Process.GetProcessesByName("testmuleapp").Length == 0) {
                    String installationPath = GetInstallationPath(TESTMULE_INSTALLATION_PATH_REG_KEY);
                    if (installationPath != null) {
                        Process.Start(Path.Combine(installationPath, "testmule.exe"));
                        shouldSleep = true;
                    }
                }

                if (shouldSleep) {
                    // Waits only after a launch, so the caller's port lookup and send happen 5
                    // seconds later.
                    Thread.Sleep(5000);
                }
            } catch (Exception) {

            }
        }

        /// <summary>
        /// Returns null when the subkey is absent; otherwise returns the InstallationPath value as
        /// a string.
        /// </summary>
        private static String GetInstallationPath(String installationRegKey)
        {
            RegistryKey localMachine = Registry.LocalMachine;
            RegistryKey subRegKey = localMachine.OpenSubKey(installationRegKey);
            return subRegKey != null ? subRegKey.GetValue(INSTALLATION_PATH_KEY).ToString() : null;
        }

        /// <summary>
        /// Passing the literal "welderix" steers LaunchWelderixIfNecessary into its welderix
        /// branch, which runs only when none of the three app processes exist.
        /// </summary>
        private static void HandleUrlProtocol(String url)
        {
            try {
                if (Process.GetProcessesByName("odriveapp").Length == 0 &&
                    Process.GetProcessesByName("oxygenapp").Length == 0 &&
                    Process.GetProcessesByName("testmuleapp").Length == 0) {

                    LaunchWelderixIfNecessary("welderix");
                }
            } catch (Exception) {
            }

            // The URL always goes to the port stored under the "current" entry of .oreg, with
            // message code 12.
            int port = GetNonPersistentPort("current");
            if (port != 0) {
                SendMessage(port, String.Format("{0}:::{1}\n", 12, url));
            }
        }

        private static void SendMessage(int port, String message)
        {
            using (Socket sender = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)) {
                sender.Connect(IPAddress.Parse("127.0.0.1"), port);
                sender.ReceiveTimeout = 2000;
                byte[] sendData = Encoding.UTF8.GetBytes(message);
                sender.Send(sendData);
                byte[] data = new byte[1024];
                sender.Receive(data);
                sender.Shutdown(SocketShutdown.Both);
                sender.Close();
            }
        }

        static void Main(string[] args)
        {
            try {
                if (args.Length == 0) {
                    return;
                }

                if (args[0].StartsWith("welderix://")) {
                    HandleUrlProtocol(args[0]);
                    return;
                }

                String extension = Path.GetExtension(args[0]);
                if (CLOUD_FILE_EXTENSION.Equals(extension) ||
                CLOUD_FOLDER_EXTENSION.Equals(extension) ||
                SPACE_FOLDER_EXTENSION.Equals(extension)) {

                    // The search starts at the folder that contains the file, not at the file
                    // itself.
                    TrackingFileData trackingFileData = GetTrackingFileDataFromPath(Path.GetDirectoryName(args[0]));
                    if (trackingFileData == null) {
                        return;
                    }

                    LaunchWelderixIfNecessary(trackingFileData.appId);
                    int port = GetNonPersistentPort(trackingFileData.appId);
                    if (port != 0) {
                        JavaScriptSerializer serializer = new JavaScriptSerializer();
                        Dictionary<String, Object> fileData = new Dictionary<string, object>();
                        // An ArrayList makes the serializer write "paths" as a JSON array of one
                        // element.
                        fileData["paths"] = new ArrayList(new[] { args[0] });
                        fileData["idPath"] = trackingFileData.idPath;
                        fileData["trackingFilePath"] = trackingFileData.trackingFilePath;
                        // The message looks like
                        // 0:::{"paths":[...],"idPath":...,"trackingFilePath":...} followed by a
                        // newline.
                        string message = String.Format("0:::{0}\n", serializer.Serialize(fileData));
                        SendMessage(port, message);
                    }
                } else if (CLOUD_INVITE_FILE_EXTENSION.Equals(extension)) {
                    // The invite counts as a welderix folder when a .welderix tracking file exists
                    // in or above its folder.
                    HandleCloudInviteFile(args[0], GetTrackingFileDataFromPath(Path.GetDirectoryName(args[0])) != null);
                }
            } catch (Exception) {
            }
        }
    }
}
