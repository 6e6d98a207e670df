/*
 * Declares the shared enums and the string or integer constant sets for the recovery, download and
 * partitioning steps. Several enums give explicit numbers starting at 0, so an unset field or
 * default value holds the first member. Members without numbers take their values by position, so
 * reordering them changes the values that are stored or compared.
 */
namespace OSRIUtils
{
    /// <summary>
    /// Disk information for Windows10 data
    /// </summary>
    public enum OSRIDiskDataType
    {
        /// <summary>
        /// Other OS data
        /// </summary>
        Other,

        /// <summary>
        /// Windows 10 data
        /// </summary>
        Windows10
    };
    /// <summary>
    /// default(AuditInstllationStatus) is Failed, not Unstarted, because Failed is 0.
    /// </summary>
    public enum AuditInstllationStatus
    {
        Failed = 0,
        Succeed = 1,
        Unstarted = 2
    }

    /// <summary>
    /// Message tags of the OS recovery process.
    /// </summary>
    public enum CloudOSRIMsgTag
    {
        /// <summary>
        /// Values are explicit: general recovery tags run from 0 to 10 and download tags from 50 to
        /// 65, and a number in between casts to an unnamed value.
        /// </summary>
        EmptyMessage = 0,
        FormatDisk = 1,
        PartitionRecreatingError = 2,
        ApplyImage = 3,
        InjectDrivers = 4,
        CreateLocalSOS = 5,
        PreImageRestoreFailed = 6,
        CheckUSBStick = 7,
        SOSIncompatible = 8,
        UnknownException = 9,
        FileCopyError = 10,
        //Download Image
        DownloadImageCanceled = 50,
        DownloadImageLocaleExcluded = 51,
        DownloadImageTimeOut = 52,
        DownloadImageNeedRetart = 53,
        DownloadImageNoConnectionToServer = 54,
        DownloadImageInsufficientDiskSpace = 55,
        DownloadImageContentCorrupted = 56,
        DownloadImageSecureTokenExpired = 57,
        DownloadImageFileNotFind = 58,
        DownloadImageManifestFailed = 59,
        DownloadImageFileAuthFailed = 60,
        DownloadImageNoUSBLaunch = 61,
        DownloadNotSupportExcalibur = 62,
        DownloadParseURLFailed = 63,
        DownloadParseDataFailed = 64,
        DownloadImageUnknownError = 65
    }

    /// <summary>
    /// None is 0 and the default; Unknown is 8, the last value, and is distinct from None.
    /// </summary>
    public enum DownloadGroupType
    {
        None = 0,
        os = 1,
        drivers = 2,
        apps = 3,
        swbs = 4,
        config = 5,
        manifest = 6,
        winre = 7,
        Unknown = 8
    }

    /// <summary>
    /// Event parameters of republishing the partition information.
    /// </summary>
    public delegate void OSRIPartitioningEventHandler(object sender, OSRIPartitioningEventArgs e);

    /// <summary>
    /// Uppercase kind names; SchemaKind has matching Calculate, Expand and Shrink members, with
    /// numbers instead of strings.
    /// </summary>
    public struct PartitionKindNames
    {
        public const string EXPAND = "EXPAND";
        public const string CALCULATE = "CALCULATE";
        public const string SHRINK = "SHRINK";
    }

    /// <summary>    
    /// Represents current operation while republishing partition information.
    /// </summary>
    public enum OSRIPartitioningStatus
    {
        /// <summary>
        /// There are no explicit numbers, so Creating is 0 and each later member is one more;
        /// inserting a member renumbers every member after it.
        /// </summary>
        Creating,
        Deleting,
        Downloading,
        Praparing,
        Translating
    }

    /// <summary>
    /// Represents all partition types.
    /// </summary>
    public struct PartitionTypeNames
    {
        public const string SYSTEM = "SYSTEM";
        public const string RESERVED = "RESERVED";
        public const string PRIMARY = "PRIMARY";
        public const string RECOVERY = "RECOVERY";
    }

    /// <summary>
    /// Integer steps five apart from 7 to 27, in the order preparing, downloading, translating,
    /// deleting, creating, which is not the declaration order of OSRIPartitioningStatus.
    /// </summary>
    public struct PartitionRecreatingProgress
    {
        public const int PREPARING = 7;
        public const int DOWNLOADING = 12;
        public const int TRANSLATING = 17;
        public const int DELETING = 22;
        public const int CREATING = 27;
    }

    public enum SchemaCondition
    {
        None = 0,
        WIN10S = 1,
        APJ = 2
    }

    public enum SchemaKind
    {
        None = 0,
        Calculate = 1,
        Expand = 2,
        Shrink = 3
    }

    public enum SchemaMode
    {
        None = 0,
        Normal = 1,
        IRST = 2
    }

    public enum SchemaPartitionType
    {
        /// <summary>
        /// ESP is 0, so an unset SchemaPartitionType reads as ESP.
        /// </summary>
        ESP = 0,
        MSR = 1,
        OS = 2,
        DATA = 3,
        WINRETOOLS = 4,
        Image = 5,
        DELLSUPPORT = 6
    }

    public enum USB_FAIL_NTFS
    {
        /// <summary>
        /// No_Error is 0 and the default; Others at 6 is the catch-all.
        /// </summary>
        No_Error = 0,
        No_UnallocatedSize = 1,
        Create_Partition_Fail = 2,
        Format_Volume_Fail = 3,
        Shrink_Partition_Fail = 4,
        Size_Not_Supported = 5,
        Others = 6
    }
}
