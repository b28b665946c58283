/*
 * Turns Windows device-change messages into DeviceAdded and DeviceRemoved events carrying a drive
 * letter. The owner must pass each window message to WndProc. Volume arrival and removal messages
 * are decoded into a bitmask of drive letters. A list of known letters makes sure each letter is
 * reported once on arrival and is reported on removal only if its arrival was reported.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.IO;
using System.Linq;

namespace MiriRio
{
    public class RemovableDriveDetector
    {
        /// <summary>
        /// Matches the start of the volume broadcast block Windows passes in LParam: size, device
        /// type, a reserved field, then the unit mask with one bit per drive letter.
        /// </summary>
        public struct DeviceBroadcastVolume
        {
            public int Size;
            public int Type;
            public int Reserved;
            public int UnitMask;
        } ;

        const string Letters = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
        /// <summary>
        /// Only messages whose device type equals this value are decoded as volumes; all other
        /// device kinds are ignored.
        /// </summary>
        const int DeviceTypeVolume = 0x00000002; // Logical volume

        // WM_DEVICECHANGE message and its WPARAM values
        const int DeviceChange = 0x0219;
        const int DeviceArrival = 0x8000;
        const int DeviceRemoveComplete = 0x8004;

        public event Delegates.Generic<char> DeviceAdded;
        public event Delegates.Generic<char> DeviceRemoved;

        /// <summary>
        /// Letters reported as connected so far; arrivals add to it and removals take from it
        /// before the matching event is raised.
        /// </summary>
        List<char> _driveLetters;

        public void WndProc(ref Message m)
        {
            if (m.Msg == DeviceChange)
            {
                switch (m.WParam.ToInt32())
                {
                    case DeviceArrival:
                        {
                            // The device type is the second 32-bit field, at byte offset 4, so it
                            // is read before the block is treated as a volume structure.
                            int devType = Marshal.ReadInt32(m.LParam, 4);
                            if (devType == DeviceTypeVolume)
                            {
                                var vol = (DeviceBroadcastVolume)Marshal.PtrToStructure(m.LParam, typeof(DeviceBroadcastVolume));
                                var letters = DriveMaskToLetter(vol.UnitMask);

                                foreach (var letter in letters)
                                {
                                    // A letter already in the list raises no second DeviceAdded
                                    // event.
                                    if (!_driveLetters.Contains(letter))
                                    {
                                        _driveLetters.Add(letter);
                                        LogHandler.Log("Drive {0}:// connected", letter);
                                        DeviceAdded?.Invoke(letter);
                                    }
                                }
                            }
                            break;
                        }

                    case DeviceRemoveComplete:
                        {
                            int devType = Marshal.ReadInt32(m.LParam, 4);
                            if (devType == DeviceTypeVolume)
                            {
                                var vol = (DeviceBroadcastVolume)Marshal.PtrToStructure(m.LParam, typeof(DeviceBroadcastVolume));
                                var letters = DriveMaskToLetter(vol.UnitMask);
                                foreach (var letter in letters)
                                {
                                    // Letters never reported as connected are ignored on removal.
                                    if (_driveLetters.Contains(letter))
                                    {
                                        _driveLetters.Remove(letter);
                                        LogHandler.Log("Drive {0}:// disconnected", letter);
                                        DeviceRemoved?.Invoke(letter);
                                    }
                                }
                            }
                            break;
                        }
                }
            }
        }

        private static List<char> DriveMaskToLetter(int mask)
        {
            var letters = new List<char>();
            for (int i = 0; i < Letters.Length; i++)
            {
                // Bit i stands for the i-th letter: mask 0x14 has bits 2 and 4 set and yields C
                // and E.
                var bit = (1 << i);
                if ((mask & bit) == bit)
                    letters.Add(Letters[i]);
            }
            return letters;
        }

        private static bool IsRemovableDrive(DriveInfo di)
        {
            return (di.DriveType == DriveType.Removable) && di.IsReady;
        }
    }
}
