// Stand-in for the disk management library (diskmgmt): disks, partitions and the partitioning
// calls, over the simulated machine described by machine.json in the current directory.
using System;
using System.Collections.Generic;
using System.Management;
using Microsoft.WMI.Storage;
using TorritixExcaliburShareWinRE;

namespace diskmgmt
{
    public enum FileSystem { Unknown, RAW, FAT, FAT32, exFAT, NTFS, REFS }

    public enum GptType { Unknown, EFI, MSReserved, Basic, Recovery, Microsoft_Recovery }

    public enum DiskType { Unknown, HDD, SSD }

    public class Disk
    {
        public Disk(MSFT_DISK disk, MSFT_PHYSICALDISK physicalDisk) { throw new NotImplementedException(); }
        public Disk(Win32_Diskdrive diskDrive, MSFT_PHYSICALDISK physicalDisk) { throw new NotImplementedException(); }

        public uint Number { get; protected set; }
        public ulong Size { get; protected set; }
        public string Model { get; protected set; }
        public string SerialNumber { get; protected set; }
        public DiskType Type { get; protected set; }
        public bool IsInternalDisk { get; protected set; }
        public ulong FreeSizeInBytes { get { throw new NotImplementedException(); } }
        public ulong UnallocatedSizeInBytes { get { throw new NotImplementedException(); } }
    }

    public class Partition
    {
        public Partition(bool bootable, int diskIndex, string driveLetter, string fileSystem, long size, string gptGuid, string label,
            long offset, int partitionIndex, long freespace, string gptType, ManagementObject partitionObject, ManagementObject diskObject)
        {
            throw new NotImplementedException();
        }

        public string Label { get; set; }
        public long Size { get; set; }
        public long Offset { get; set; }
        public long Freespace { get; set; }
        public GptType GptType { get; set; }
        public string GPTGUID { get; set; }
        public string DriveLetter { get; set; }
        public int PartitionIndex { get; set; }
        public FileSystem FileSystem { get; set; }
        public int DiskIndex { get; set; }

        public bool Format(FileSystem fileSystem, string label, bool quick = true) { throw new NotImplementedException(); }
        public bool AssignLetter(string letter) { throw new NotImplementedException(); }
    }

    public static class PartitionUtils
    {
        public static Partition CreatePrimaryPartition(uint disk, ulong size, bool convertToGpt, ulong offset = 0) { throw new NotImplementedException(); }
        public static Partition CreateEFIPartition(uint disk, ulong size, bool convertToGpt, ulong offset = 0) { throw new NotImplementedException(); }
        public static Partition CreateMSRPartition(uint disk, ulong size, bool convertToGpt, ulong offset = 0) { throw new NotImplementedException(); }
        public static Partition CreateRecoveryPartition(uint disk, ulong size, bool convertToGpt, ulong offset = 0) { throw new NotImplementedException(); }
        public static bool ShrinkPartition(int disk, int partition, ulong bytesToRemove) { throw new NotImplementedException(); }
        public static bool FormatVolume(uint disk, string label, FileSystem fileSystem) { throw new NotImplementedException(); }
        public static List<Partition> GetPartitionsOnDisk(int disk) { throw new NotImplementedException(); }
        public static List<Partition> GetSpecialPartitionNumbers(uint disk, PartitionType type) { throw new NotImplementedException(); }
        public static string GetNextAvailableDriveLetter() { throw new NotImplementedException(); }
        public static string GetDrivePath(string devicePath) { throw new NotImplementedException(); }
    }
}
