// Stand-in for the generated WMI storage classes (Microsoft.WMI.Storage), over the simulated
// machine described by machine.json in the current directory.
using System;
using System.Collections.Generic;
using System.Management;

namespace Microsoft.WMI.Storage
{
    public class MSFT_DISK
    {
        public enum PartitionStyleValues { Unknown = 0, MBR = 1, GPT = 2 }

        public static List<MSFT_DISK> GetInstances() { throw new NotImplementedException(); }

        public uint Number { get; private set; }
        public ulong Size { get; private set; }
        public ulong AllocatedSize { get; private set; }
        public PartitionStyleValues PartitionStyle { get; private set; }
    }

    public class MSFT_PHYSICALDISK
    {
    }

    public class Win32_Diskdrive
    {
    }

    public class MSFT_PARTITION
    {
        public MSFT_PARTITION(ManagementPath path) { throw new NotImplementedException(); }

        public static List<MSFT_PARTITION> GetInstances() { throw new NotImplementedException(); }

        public uint DiskNumber { get; private set; }
        public uint PartitionNumber { get; private set; }
        public ulong Offset { get; private set; }
        public ulong Size { get; private set; }
        public char DriveLetter { get; private set; }
        public string GptType { get; private set; }
        public bool IsActive { get; private set; }

        public uint DeleteObject(ref ManagementBaseObject outParams) { throw new NotImplementedException(); }
        public uint Resize(ulong newSize, ref ManagementBaseObject outParams) { throw new NotImplementedException(); }
    }

    public class MSFT_PartitionToVolume
    {
        public class PartitionToVolumeCollection : List<MSFT_PartitionToVolume> { }

        public static PartitionToVolumeCollection GetInstances() { throw new NotImplementedException(); }

        public ManagementPath Partition { get; private set; }
        public ManagementPath Volume { get; private set; }
    }

    public class MSFT_Volume
    {
        public MSFT_Volume(ManagementPath path) { throw new NotImplementedException(); }

        public char DriveLetter { get; private set; }
        public string FileSystem { get; private set; }
        public ulong SizeRemaining { get; private set; }
    }
}
