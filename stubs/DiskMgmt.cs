// Stand-in for the disk management library (diskmgmt): disks, partitions and the partitioning
// calls, over the simulated machine described by machine.json in the current directory
// (SimulatedMachine.cs). A Partition names its partition by disk and partition number.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using Microsoft.WMI.Storage;
using Simulated;
using TorritixExcaliburShareWinRE;

namespace diskmgmt
{
    public enum FileSystem { Unknown, RAW, FAT, FAT32, exFAT, NTFS, REFS }

    public enum GptType { Unknown, EFI, MSReserved, Basic, Recovery, Microsoft_Recovery }

    public enum DiskType { Unknown, HDD, SSD }

    public class Disk
    {
        public Disk(MSFT_DISK disk, MSFT_PHYSICALDISK physicalDisk) : this(disk.Number, physicalDisk)
        {
        }

        public Disk(Win32_Diskdrive diskDrive, MSFT_PHYSICALDISK physicalDisk) : this(diskDrive.Index, physicalDisk)
        {
        }

        private Disk(uint number, MSFT_PHYSICALDISK physicalDisk)
        {
            MDisk disk = Machine.Load().Disk(number);
            Number = number;
            Size = disk.Size;
            Model = disk.Model;
            SerialNumber = disk.SerialNumber;
            DiskType type;
            Type = Enum.TryParse(physicalDisk.MediaType, true, out type) ? type : DiskType.Unknown;
            IsInternalDisk = physicalDisk.BusType != "USB" && physicalDisk.BusType != "SD";
        }

        public uint Number { get; protected set; }
        public ulong Size { get; protected set; }
        public string Model { get; protected set; }
        public string SerialNumber { get; protected set; }
        public DiskType Type { get; protected set; }
        public bool IsInternalDisk { get; protected set; }

        /// <summary>The free bytes inside the disk's volumes.</summary>
        public ulong FreeSizeInBytes
        {
            get { return Machine.Load().Disk(Number).Partitions.Aggregate(0UL, (sum, p) => sum + p.Free); }
        }

        public ulong UnallocatedSizeInBytes
        {
            get { return Machine.Load().Disk(Number).Unallocated; }
        }
    }

    public class Partition
    {
        private static readonly Dictionary<Guid, GptType> s_types = new Dictionary<Guid, GptType>
        {
            { new Guid(Gpt.Esp), GptType.EFI }, { new Guid(Gpt.Msr), GptType.MSReserved },
            { new Guid(Gpt.Basic), GptType.Basic }, { new Guid(Gpt.Recovery), GptType.Recovery },
        };

        public Partition(bool bootable, int diskIndex, string driveLetter, string fileSystem, long size, string gptGuid, string label,
            long offset, int partitionIndex, long freespace, string gptType, ManagementObject partitionObject, ManagementObject diskObject)
        {
            FileSystem fs;
            Guid guid;
            DiskIndex = diskIndex;
            DriveLetter = driveLetter;
            FileSystem = Enum.TryParse(fileSystem, true, out fs) ? fs : FileSystem.Unknown;
            Size = size;
            GPTGUID = gptGuid;
            Label = label;
            Offset = offset;
            PartitionIndex = partitionIndex;
            Freespace = freespace;
            GptType = Guid.TryParse(gptType, out guid) && s_types.ContainsKey(guid) ? s_types[guid] : GptType.Unknown;
        }

        internal Partition(uint disk, MPart p)
            : this(p.IsActive, (int)disk, p.DriveLetter, p.FileSystem, (long)p.Size, p.GptType, p.Label, (long)p.Offset, (int)p.Number, (long)p.Free, p.GptType, null, null)
        {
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

        /// <summary>Formats the partition; false when it is gone or the file system is none.</summary>
        public bool Format(FileSystem fileSystem, string label, bool quick = true)
        {
            Machine machine = Machine.Load();
            MPart part = Find(machine);
            if (part == null || fileSystem == FileSystem.RAW || fileSystem == FileSystem.Unknown)
            {
                return false;
            }
            part.Format(fileSystem.ToString(), label);
            machine.Save();
            FileSystem = fileSystem;
            Label = label;
            Freespace = Size;
            return true;
        }

        /// <summary>Gives the volume the letter ("E"); false when the letter is taken.</summary>
        public bool AssignLetter(string letter)
        {
            Machine machine = Machine.Load();
            MPart part = Find(machine);
            if (part == null || string.IsNullOrEmpty(letter) || machine.LetterInUse(letter))
            {
                return false;
            }
            part.SetLetter(letter.Substring(0, 1).ToUpperInvariant());
            machine.Save();
            DriveLetter = part.DriveLetter;
            return true;
        }

        private MPart Find(Machine machine)
        {
            return machine.Disk((uint)DiskIndex)?.Part((uint)PartitionIndex);
        }
    }

    public static class PartitionUtils
    {
        public static Partition CreatePrimaryPartition(uint disk, ulong size, bool convertToGpt, ulong offset = 0)
        {
            return Create(disk, size, convertToGpt, Gpt.Basic);
        }

        public static Partition CreateEFIPartition(uint disk, ulong size, bool convertToGpt, ulong offset = 0)
        {
            return Create(disk, size, convertToGpt, Gpt.Esp);
        }

        public static Partition CreateMSRPartition(uint disk, ulong size, bool convertToGpt, ulong offset = 0)
        {
            return Create(disk, size, convertToGpt, Gpt.Msr);
        }

        public static Partition CreateRecoveryPartition(uint disk, ulong size, bool convertToGpt, ulong offset = 0)
        {
            return Create(disk, size, convertToGpt, Gpt.Recovery);
        }

        /// <summary>Size 0 takes the largest free gap; convertToGpt makes a disk without partitions GPT.</summary>
        private static Partition Create(uint number, ulong size, bool convertToGpt, string gptType)
        {
            Machine machine = Machine.Load();
            MDisk disk = machine.Disk(number);
            if (disk == null)
            {
                return null;
            }
            if (convertToGpt && disk.Partitions.Count == 0)
            {
                disk.PartitionStyle = "GPT";
            }
            MPart part = disk.Create(size, gptType);
            if (part == null)
            {
                return null;
            }
            machine.Save();
            return new Partition(number, part);
        }

        /// <summary>False when the partition is missing or its files would not fit the new size.</summary>
        public static bool ShrinkPartition(int disk, int partition, ulong bytesToRemove)
        {
            Machine machine = Machine.Load();
            MPart part = machine.Disk((uint)disk)?.Part((uint)partition);
            if (part == null || bytesToRemove >= part.Size || part.Size - bytesToRemove < part.Used)
            {
                return false;
            }
            part.Size -= bytesToRemove;
            machine.Save();
            return true;
        }

        /// <summary>Formats the volume of that label on the disk.</summary>
        public static bool FormatVolume(uint disk, string label, FileSystem fileSystem)
        {
            Partition part = GetPartitionsOnDisk((int)disk).FirstOrDefault(p => string.Equals(p.Label, label, StringComparison.OrdinalIgnoreCase));
            return part != null && part.Format(fileSystem, label);
        }

        /// <summary>The disk's partitions in offset order (none for an unknown disk).</summary>
        public static List<Partition> GetPartitionsOnDisk(int disk)
        {
            MDisk d = Machine.Load().Disk((uint)disk);
            return d == null ? new List<Partition>() : d.Partitions.OrderBy(p => p.Offset).Select(p => new Partition(d.Number, p)).ToList();
        }

        /// <summary>The partitions of that kind: the ESP by its type, the others by their label.</summary>
        public static List<Partition> GetSpecialPartitionNumbers(uint disk, PartitionType type)
        {
            return GetPartitionsOnDisk((int)disk)
                .Where(p => type == PartitionType.ESP ? p.GptType == GptType.EFI : PartitionInfoMng.GetPartitionType(p.Label) == type).ToList();
        }

        /// <summary>The first letter of C to Z that no volume holds, "" when none.</summary>
        public static string GetNextAvailableDriveLetter()
        {
            Machine machine = Machine.Load();
            for (char c = 'C'; c <= 'Z'; c++)
            {
                if (!machine.LetterInUse(c.ToString()))
                {
                    return c.ToString();
                }
            }
            return "";
        }

        /// <summary>The root ("R:\") of the RAM disk at \device\SOSRamDisk, "" when there is none.</summary>
        public static string GetDrivePath(string devicePath)
        {
            string letter = Machine.Load().RamDisk;
            return string.Equals(devicePath, @"\device\SOSRamDisk", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(letter)
                ? Machine.Root(letter) : "";
        }
    }
}
