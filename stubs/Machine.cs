// Stand-in for the machine-level helpers of the utilities library (DiskUtils, SystemInfo,
// Drive_Utilities, FileSysUtils' volume side, OSUtilities) over the simulated machine.
using System;
using System.Collections.Generic;
using System.IO;

namespace utilities
{
    public static class DiskUtils
    {
        public static List<T> GetDiskMOMap<T>() where T : diskmgmt.Disk { throw new NotImplementedException(); }
        public static List<diskmgmt.Disk> GetAllDisks() { throw new NotImplementedException(); }
        public static ulong GetDiskTotalSizeInBytes(uint disk) { throw new NotImplementedException(); }
        public static ulong GetDiskFreeSizeInBytes(uint disk) { throw new NotImplementedException(); }
        public static bool ClearDisk(int disk) { throw new NotImplementedException(); }
    }

    public static class SystemInfo
    {
        public static ulong GetTotalMemSize() { throw new NotImplementedException(); }
        public static string GetPlatformID() { throw new NotImplementedException(); }
    }

    public class Volume
    {
        public string logicalDrive { get; internal set; }
    }

    public static class Drive_Utilities
    {
        public static IEnumerable<Volume> findAllVolumes() { throw new NotImplementedException(); }
        public static bool IsUSBDriver(Volume volume) { throw new NotImplementedException(); }
        public static bool IsSDDriver(Volume volume) { throw new NotImplementedException(); }
    }

    public static class OSUtilities
    {
        public static string GetMainOSPartitionLetter() { throw new NotImplementedException(); }
    }

    public static class FileSysUtils
    {
        public static List<FileInfo> ScanFolderFiles(string path) { throw new NotImplementedException(); }
        public static void RemoveEmptyFolders(string path) { throw new NotImplementedException(); }
    }

    public static partial class Utils
    {
        /// <summary>True when the machine's make (machine.json) is Cyberel.</summary>
        public static bool IsCyberel() { throw new NotImplementedException(); }
    }
}
