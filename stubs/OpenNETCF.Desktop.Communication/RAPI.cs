// Stand-in for OpenNETCF.Desktop.Communication's RAPI (Windows CE devices reached over
// ActiveSync), which is not served and has no Linux counterpart. Only the members RapiHandler
// calls exist. The "device" is a folder: the environment variable RAPI_DEVICE names it, and a
// device is present while that folder exists. Device paths ("\Windows\file.exe") are taken
// relative to the folder, backslashes as separators. The device runs nothing: CreateProcess and
// Invoke append their call to "<folder>/rapi.log" (Invoke answers with no output data).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace OpenNETCF.Desktop.Communication
{
    public delegate void RAPIConnectedHandler();
    public delegate void ActiveHandler();

    public class ActiveSync
    {
        /// <summary>
        /// Raised when ActiveSync sees activity; the folder device never does.
        /// </summary>
        public event ActiveHandler Active;
    }

    public class FileInformation
    {
        public string FileName { get; internal set; }
        public FileAttributes FileAttributes { get; internal set; }
        public DateTime CreateTime { get; internal set; }
        public DateTime LastAccessTime { get; internal set; }
        public DateTime LastWriteTime { get; internal set; }
        public long FileSize { get; internal set; }
    }

    public class FileList : IEnumerable
    {
        private readonly List<FileInformation> _files;

        internal FileList(List<FileInformation> files)
        {
            _files = files;
        }

        public int Count { get { return _files.Count; } }

        public IEnumerator GetEnumerator() { return _files.GetEnumerator(); }
    }

    public class RAPI : IDisposable
    {
        public const string DeviceVariable = "RAPI_DEVICE";

        public event RAPIConnectedHandler RAPIConnected;
        public event RAPIConnectedHandler RAPIDisconnected;

        public ActiveSync ActiveSync { get; private set; }

        public bool Connected { get; private set; }

        public bool DevicePresent
        {
            get { return Folder != null && Directory.Exists(Folder); }
        }

        private static string Folder
        {
            get
            {
                string folder = Environment.GetEnvironmentVariable(DeviceVariable);
                return string.IsNullOrEmpty(folder) ? null : folder;
            }
        }

        public RAPI()
        {
            ActiveSync = new ActiveSync();
        }

        public void Connect()
        {
            Connect(true);
        }

        /// <summary>
        /// waitForConnect is ignored in this stub: it never waits, and it throws at once unless
        /// RAPI_DEVICE names an existing folder. In OpenNETCF, true waits for a device to connect.
        /// </summary>
        public void Connect(bool waitForConnect)
        {
            if (!DevicePresent)
                throw new RAPIException("No device connected");
            Connected = true;
            RAPIConnected?.Invoke();
        }

        public void Disconnect()
        {
            if (!Connected)
                return;
            Connected = false;
            RAPIDisconnected?.Invoke();
        }

        public void CreateProcess(string fileName)
        {
            CreateProcess(fileName, string.Empty);
        }

        public void CreateProcess(string fileName, string commandLine)
        {
            if (!File.Exists(DevicePath(fileName)))
                throw new RAPIException("Could not create process " + fileName);
            Log("CreateProcess {0} {1}", fileName, commandLine);
        }

        public void Invoke(string dllPath, string functionName, byte[] inputData, out byte[] outputData)
        {
            if (!File.Exists(DevicePath(dllPath)))
                throw new RAPIException("Could not load " + dllPath);
            Log("Invoke {0} {1} {2}", dllPath, functionName, BitConverter.ToString(inputData ?? new byte[0]));
            outputData = new byte[0];
        }

        public bool DeviceFileExists(string remoteFileName)
        {
            string path = DevicePath(remoteFileName);
            return File.Exists(path) || Directory.Exists(path);
        }

        public void DeleteDeviceFile(string fileName)
        {
            File.Delete(DevicePath(fileName));
        }

        public void CreateDeviceDirectory(string path)
        {
            Directory.CreateDirectory(DevicePath(path));
        }

        public void RemoveDeviceDirectory(string path, bool recurse)
        {
            Directory.Delete(DevicePath(path), recurse);
        }

        public void CopyFileToDevice(string localFileName, string remoteFileName)
        {
            File.Copy(localFileName, DevicePath(remoteFileName), true);
        }

        public void CopyFileFromDevice(string localFileName, string remoteFileName)
        {
            File.Copy(DevicePath(remoteFileName), localFileName, true);
        }

        /// <summary>
        /// The pattern is a device path whose file name may hold * and ?, e.g. "\Windows\*.exe".
        /// </summary>
        public FileList EnumFiles(string fileName)
        {
            string path = DevicePath(fileName);
            string directory = Path.GetDirectoryName(path);
            if (!Directory.Exists(directory))
                return null;
            return new FileList(new DirectoryInfo(directory).GetFileSystemInfos(Path.GetFileName(path)).Select(info => new FileInformation
            {
                FileName = info.Name,
                FileAttributes = info.Attributes,
                CreateTime = info.CreationTime,
                LastAccessTime = info.LastAccessTime,
                LastWriteTime = info.LastWriteTime,
                FileSize = info is FileInfo file ? file.Length : 0
            }).ToList());
        }

        public void Dispose()
        {
            Disconnect();
        }

        private string DevicePath(string devicePath)
        {
            if (!Connected)
                throw new RAPIException("Not connected");
            string relative = devicePath.Replace('\\', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar);
            return Path.Combine(Folder, relative);
        }

        private void Log(string format, params object[] args)
        {
            File.AppendAllText(Path.Combine(Folder, "rapi.log"), string.Format(format, args) + Environment.NewLine);
        }
    }

    public class RAPIException : Exception
    {
        public RAPIException(string message) : base(message) { }
    }
}
