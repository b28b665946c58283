/*
 * Wraps an OpenNETCF RAPI session to a device and turns its connect and disconnect notifications
 * into a single boolean ConnectedEvent. Open creates the RAPI object on first use, hooks its
 * events and starts a connection. Close unhooks the events and disconnects. Every file, process
 * and DLL operation first checks Connected and reports failure as false, an empty array or an
 * empty list. Any exception is logged and never rethrown. Open has to succeed first, because until
 * then _rapi is null and every operation returns its failure value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OpenNETCF.Desktop.Communication;

namespace MiriRio
{
    [ClassName("RapiHandler")]
    public class RapiHandler
    {
        #region pulbic

        /// <summary>
        /// Raised with true when RAPI reports a connection or Open finds one already up. Raised
        /// with false on disconnect, on Close, and when Open finds no device.
        /// </summary>
        public Delegates.Generic<bool> ConnectedEvent;
        public Delegates.Empty ConnectionActiveEvent;

        /// <summary>
        /// Checks both the object and its state, so it is false before Open has created _rapi and
        /// after that creation failed.
        /// </summary>
        public bool Connected { get { return _rapi != null && _rapi.Connected; } }
        #endregion
        #region private

        /// <summary>
        /// Created lazily by Open and kept after Close, so a later Open reuses the same instance.
        /// </summary>
        private RAPI _rapi;

        private void ConnectedEventAction()
        {
           if (ConnectedEvent != null) 
               ConnectedEvent(true);
        }

        private void DisconnectedEventAction()
        {
            if (ConnectedEvent != null) 
                ConnectedEvent(false);
        }

        /// <summary>
        /// When ActiveSync becomes active, this reconnects RAPI before telling listeners, so
        /// ConnectionActiveEvent handlers can already use the session.
        /// </summary>
        private void ActiveSyncActiveEventAction()
        {
            if (_rapi == null) return;

            _rapi.Connect();
            if (ConnectionActiveEvent != null) ConnectionActiveEvent();
        }

        #endregion
        #region public

        public void Open()
        {
            if (_rapi == null)
                try
                {
                    _rapi = new RAPI();
                }
                catch (Exception e)
                {
                    // Resetting to null makes Connected stay false and lets the next Open try
                    // creating the object again. No ConnectedEvent is raised on this path.
                    _rapi = null;
                    LogHandler.Log(e.Message);
                    return;
                }

            // Each handler is removed before it is added, so calling Open several times on the
            // same instance still leaves exactly one subscription per event.
            _rapi.RAPIConnected -= ConnectedEventAction;
            _rapi.RAPIConnected += ConnectedEventAction;
            _rapi.RAPIDisconnected -= DisconnectedEventAction;
            _rapi.RAPIDisconnected += DisconnectedEventAction;
            _rapi.ActiveSync.Active -= ActiveSyncActiveEventAction;
            _rapi.ActiveSync.Active += ActiveSyncActiveEventAction;

            if (!_rapi.DevicePresent)
            {
                if (ConnectedEvent != null) ConnectedEvent(false);
                return;
            }

            if (_rapi.Connected)
            {
                if (ConnectedEvent != null) ConnectedEvent(true);
                return;
            }

            // No event is raised here; listeners learn the outcome through RAPIConnected, which
            // calls ConnectedEventAction.
            _rapi.Connect(true);
        }

        public void Close()
        {
            if (_rapi == null)
            {
                // Even with no RAPI object, listeners get false, so a UI waiting for the close
                // result is always answered.
                if (ConnectedEvent != null) ConnectedEvent(false);
                return;
            }

            _rapi.RAPIConnected -= ConnectedEventAction;
            _rapi.RAPIDisconnected -= DisconnectedEventAction;
            _rapi.ActiveSync.Active -= ActiveSyncActiveEventAction;
            _rapi.Disconnect();

            if (ConnectedEvent != null) ConnectedEvent(false);
        }

        /// <summary>
        /// A null commandLine selects the single-argument overload instead of passing null through.
        /// Failures are only logged, so the caller cannot tell whether the process started.
        /// </summary>
        public void CreateProcess(string fileName, string commandLine = null)
        {
            if (!Connected) return;

            try
            {
                if (commandLine == null)
                    _rapi.CreateProcess(fileName);
                else
                    _rapi.CreateProcess(fileName, commandLine);
            }
            catch (Exception e)
            {
                LogHandler.Log(e.Message);
            }
        }

        /// <summary>
        /// The device's output comes back through the out parameter. An empty array means not
        /// connected, a call failure, or genuinely empty output; callers cannot tell these apart.
        /// </summary>
        public byte[] Invoke(string dllPath, string functionName, byte[] inputData)
        {
            if (!Connected) return new byte[0];

            try
            {
                byte[] output;
                _rapi.Invoke(dllPath, functionName, inputData, out output);
                return output;
            }
            catch (Exception e)
            {
                LogHandler.Log(e.Message);
                return new byte[0];
            }
        }

        public bool DeviceFileExists(string path)
        {
            if (!Connected) return false;

            try
            {
                bool response = _rapi.DeviceFileExists(path);
                return response;
            }
            catch (Exception e)
            {
                LogHandler.Log(e.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns true and logs the deletion even when the file was not present, so true means
        /// "absent afterwards" rather than "something was deleted".
        /// </summary>
        public bool RemoveDeviceFile(string path)
        {
            if (!Connected) return false;

            try
            {
                if (_rapi.DeviceFileExists(path))
                {
                    _rapi.DeleteDeviceFile(path);
                }
                LogHandler.Log("{0} deleted from device", path);
                return true;
            }
            catch (Exception e)
            {
                LogHandler.Log(e.Message);
                return false;
            }
        }

        public bool RemoveDeviceDirectory(string path)
        {
            if (!Connected) return false;

            try
            {
                // The existence test uses DeviceFileExists on the directory path. The recursive
                // removal runs only when that call reports true; otherwise the method still logs
                // and returns true.
                if (_rapi.DeviceFileExists(path))
                {
                    _rapi.RemoveDeviceDirectory(path, true);
                }
                LogHandler.Log("{0} deleted from device", path);
                return true;
            }
            catch (Exception e)
            {
                LogHandler.Log(e.Message);
                return false;
            }
        }
        public bool CreateDeviceDirectory(string path, bool removeIfExists = false)
        {
            if (!Connected) return false;

            try
            {
                // With removeIfExists, an existing directory is deleted recursively and then
                // created again empty. Without it, an existing directory is left untouched and the
                // method still returns true.
                if (removeIfExists && _rapi.DeviceFileExists(path))
                {
                    _rapi.RemoveDeviceDirectory(path, true);
                }

                if (!_rapi.DeviceFileExists(path))
                {
                    _rapi.CreateDeviceDirectory(path);
                }
                LogHandler.Log("{0} created on device", path);
                return true;
            }
            catch (Exception e)
            {
                LogHandler.Log(e.Message);
                return false;
            }
        }

        /// <summary>
        /// The missing-local-file case returns false without logging. With overwrite=false and an
        /// existing remote file the copy is skipped, yet true is returned.
        /// </summary>
        public bool CopyFileToDevice(string local, string remote, bool overwrite = true)
        {
            if (!Connected) return false;

            try
            {
                if (!local.FileExists()) return false;

                if (overwrite && _rapi.DeviceFileExists(remote))
                {
                    _rapi.DeleteDeviceFile(remote);
                }
                if (!_rapi.DeviceFileExists(remote))
                {
                    _rapi.CopyFileToDevice(local, remote);
                }
                LogHandler.Log("{0} copied to {1} on device", local, remote);
                return true;
            }
            catch (Exception e)
            {
                LogHandler.Log(e.Message);
                return false;
            }
        }

        /// <summary>
        /// Parameter order is local first, then remote, the reverse of the log message. It returns
        /// false only when the device file is missing or an exception occurs.
        /// </summary>
        public bool CopyFileFromDevice(string local, string remote, bool overwrite)
        {
            if (!Connected) return false;

            try
            {
                if (!_rapi.DeviceFileExists(remote))
                {
                    return false;
                }

                if (overwrite)
                {
                    // Clearing the local file first lets the following existence check allow the
                    // copy. Without overwrite, an existing local file is kept and no copy happens.
                    local.FileDelete(true);
                }

                if (!local.FileExists())
                {
                    _rapi.CopyFileFromDevice(local, remote);
                }
                LogHandler.Log("{0} on device copied to {1}", remote, local);
                return true;
            }
            catch (Exception e)
            {
                LogHandler.Log(e.Message);
                return false;
            }
        }

        public List<FileInformation> EnumFiles(string fileName)
        {
            if (!Connected) return new List<FileInformation>();

            try
            {
                List<FileInformation> fileInformationList = new List<FileInformation>();
                // RAPI returns a non-generic FileList, so Cast copies its entries into a List the
                // caller can modify. A null result simply yields an empty list.
                FileList files = _rapi.EnumFiles(fileName);
                if (files != null)
                    fileInformationList.AddRange(files.Cast<FileInformation>());

                return fileInformationList;
            }
            catch (Exception e)
            {
                LogHandler.Log(e.Message);
                return new List<FileInformation>();
            }
        }
        #endregion
    }
}
