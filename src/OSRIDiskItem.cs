/*
 * Disk entry for the restore disk picker. On top of the base disk class it adds the detected data
 * type, a recommended flag and display fields, and it can be built from either WMI object pairing
 * the base class accepts.
 */
using System;
using Microsoft.WMI.Storage;
using diskmgmt;
using utilities;
namespace OSRIUtils
{

    public class OSRIDiskItem:Disk
    {
        #region variable

        private OSRIDiskDataType m_dataType;
        #endregion variable

        #region Constructors
        public OSRIDiskItem(MSFT_DISK argMSFTDiskObj, MSFT_PHYSICALDISK argPhysicalDiskObj)
            : base(argMSFTDiskObj, argPhysicalDiskObj)
        {
        }

        public OSRIDiskItem(Win32_Diskdrive argWin32DiskDriveObj, MSFT_PHYSICALDISK argPhysicalDiskObj)
            : base(argWin32DiskDriveObj, argPhysicalDiskObj)
        {
        }
        #endregion Constructors

        #region Public members

        /// <summary>
        /// Set to Windows10 by GetValidDisks when Windows 10 files were found on the disk.
        /// </summary>
        public OSRIDiskDataType DataType
        {
            get { return m_dataType; }
            set { m_dataType = value; }
        }

        /// <summary>
        /// Set by GetValidDisks on at most one disk, the default choice.
        /// </summary>
        public bool IsRecommended { get; set; }

        public UInt64 UsedSize { get; set; }

        public string FreeOfTotal { get; set; }

        public string DiskTypeDesc { get; set; }

        public string OSDesc { get; set; }
        #endregion Public members

        public override string ToString()
        {
            // The model name followed by the formatted size.
            return base.Model + ", " + FileUtils.GetFileSizeDisplayName((long)this.Size);
        }
    }
}
