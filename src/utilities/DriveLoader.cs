/*
 * Opens a physical disk by index as a raw read-only device and reads it one 512-byte sector at a
 * time. The constructor opens \\.\PhysicalDriveN through the Win32 CreateFile call and wraps the
 * handle in a FileStream; ReadSector seeks to the sector's byte offset and reads one sector from
 * that stream. Close and Dispose both close the stream.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using Microsoft.Win32.SafeHandles;

namespace utilities
{
    public class DriveLoader : IDisposable 
    {

        #region Importations

        private const uint GENERIC_READ = 0x80000000;
        private const uint GENERIC_WRITE = 0x40000000;
        private const uint FILE_SHARE_READ = 0x00000001;
        private const uint FILE_SHARE_WRITE = 0x00000002;
        private const uint OPEN_EXISTING = 3;
        /// <summary>
        /// Sector indexes become byte offsets with this fixed size; sector 3 starts at byte 1536.
        /// </summary>
        private const int SECTOR_SIZE = 512;
                           
        private FileStream   _DriveStream = null;
        private SafeFileHandle _DriveHandle = null;
        private bool       _initialized = false;

        [DllImport("kernel32.dll", EntryPoint = "CreateFile", SetLastError = true)]
        private static extern SafeFileHandle CreateFile(                
             string lpFileName,
             UInt32 dwDesiredAccess,
             uint dwShareMode,
             IntPtr lpSecurityAttributes,
             UInt32 dwCreationDisposition,
             UInt32 dwFlagsAndAttributes,
             IntPtr hTemplateFile);
        /// <summary>
        /// True when CreateFile could not open the disk.
        /// </summary>
        public bool IsInValidHandle
        {
            get
            {
                return _DriveHandle.IsInvalid;
            }
        }
        int _diskIndex = -1;
        string DEVICE_PHSYICAL_DRIVE_PRE = @"\\.\PhysicalDrive";
        public DriveLoader(int diskIndex)
        {
            _diskIndex = diskIndex;
            string physicalDrivePath = string.Format("{0}{1}", DEVICE_PHSYICAL_DRIVE_PRE, diskIndex);
            // Opens for reading only and shares read access, so other handles may read the disk at
            // the same time.
            _DriveHandle = CreateFile(physicalDrivePath, GENERIC_READ, FILE_SHARE_READ, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);
            _DriveStream = new FileStream(_DriveHandle, FileAccess.Read);
            this._initialized = true;
        }

        public byte[] ReadSector(long SectorIndex)
        {
            byte[] sector;
            try
            {
                sector = new byte[SECTOR_SIZE];
                if (!this._initialized)
                {
                    // An uninitialized loader gives an all-zero buffer, while an exception during
                    // the seek or read gives null.
                    return sector;
                }
                this._DriveStream.Position = SectorIndex * SECTOR_SIZE;
                this._DriveStream.Read(sector, 0, SECTOR_SIZE);
            }
            catch (Exception ex)
            {
                sector = null;
            }
            

            return sector;
        }
        
        public void Close()
        {
            _DriveStream?.Close();
        }
        #endregion

        #region IDisposable interface

        public void Dispose()
        {
            Close();
        }
        #endregion
    }
}
