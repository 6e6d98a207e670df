// Stand-in for the generated WMI storage classes (Microsoft.WMI.Storage), over the simulated
// machine described by machine.json in the current directory (SimulatedMachine.cs).
// Like WMI's objects, each class holds what the machine said when it was made (an MSFT_DISK
// read before a change shows the old sizes); the partition classes act on it by number.
// MSFT_PartitionToVolume links to its partition and volume by an ObjectPath (Mono's
// ManagementPath cannot be constructed).
using System.Collections.Generic;
using System.Linq;
using System.Management;
using Simulated;

namespace Microsoft.WMI.Storage
{
    public class MSFT_DISK
    {
        public enum PartitionStyleValues { Unknown = 0, MBR = 1, GPT = 2 }

        public static List<MSFT_DISK> GetInstances()
        {
            return Machine.Load().Disks.Select(d => new MSFT_DISK
            {
                Number = d.Number, Size = d.Size, AllocatedSize = d.Size - d.Unallocated,
                PartitionStyle = System.Enum.TryParse(d.PartitionStyle, out PartitionStyleValues style) ? style : PartitionStyleValues.Unknown,
            }).ToList();
        }

        public uint Number { get; private set; }
        public ulong Size { get; private set; }
        public ulong AllocatedSize { get; private set; }
        public PartitionStyleValues PartitionStyle { get; private set; }
    }

    public class MSFT_PHYSICALDISK
    {
        internal MSFT_PHYSICALDISK(MDisk disk)
        {
            MediaType = disk.MediaType;
            BusType = disk.BusType;
        }

        internal string MediaType { get; private set; }
        internal string BusType { get; private set; }
    }

    public class Win32_Diskdrive
    {
        internal uint Index { get; set; }
    }

    /// <summary>Names one partition of the machine, and so its volume.</summary>
    public class ObjectPath
    {
        internal uint DiskNumber { get; set; }
        internal uint PartitionNumber { get; set; }

        internal MPart Find()
        {
            return Machine.Load().Disk(DiskNumber)?.Part(PartitionNumber);
        }
    }

    public class MSFT_PARTITION
    {
        public MSFT_PARTITION(ObjectPath path) : this(path.DiskNumber, path.Find())
        {
        }

        private MSFT_PARTITION(uint disk, MPart part)
        {
            DiskNumber = disk;
            PartitionNumber = part.Number;
            Offset = part.Offset;
            Size = part.Size;
            DriveLetter = part.DriveLetter == "" ? '\0' : part.DriveLetter[0];
            GptType = part.GptType;
            IsActive = part.IsActive;
        }

        public static List<MSFT_PARTITION> GetInstances()
        {
            return Machine.Load().Disks.SelectMany(d => d.Partitions.Select(p => new MSFT_PARTITION(d.Number, p))).ToList();
        }

        public uint DiskNumber { get; private set; }
        public uint PartitionNumber { get; private set; }
        public ulong Offset { get; private set; }
        public ulong Size { get; private set; }
        public char DriveLetter { get; private set; }
        public string GptType { get; private set; }
        public bool IsActive { get; private set; }

        /// <summary>Removes the partition and its volume; 0 when done.</summary>
        public uint DeleteObject(ref ManagementBaseObject outParams)
        {
            Machine machine = Machine.Load();
            MDisk disk = machine.Disk(DiskNumber);
            MPart part = disk?.Part(PartitionNumber);
            if (part == null)
            {
                return 1;
            }
            disk.Delete(part);
            machine.Save();
            return 0;
        }

        /// <summary>Sets the partition's size, growing only into the free space after it; 0 when done.</summary>
        public uint Resize(ulong newSize, ref ManagementBaseObject outParams)
        {
            Machine machine = Machine.Load();
            MDisk disk = machine.Disk(DiskNumber);
            MPart part = disk?.Part(PartitionNumber);
            if (part == null)
            {
                return 1;
            }
            ulong end = disk.Partitions.Where(p => p.Offset > part.Offset).Select(p => p.Offset).DefaultIfEmpty(disk.Size).Min();
            if (newSize == 0 || newSize > end - part.Offset)
            {
                return 1;
            }
            part.Size = newSize;
            machine.Save();
            Size = newSize;
            return 0;
        }
    }

    public class MSFT_PartitionToVolume
    {
        public class PartitionToVolumeCollection : List<MSFT_PartitionToVolume> { }

        /// <summary>One link for each partition that holds a volume: a file system or a letter.</summary>
        public static PartitionToVolumeCollection GetInstances()
        {
            var links = new PartitionToVolumeCollection();
            foreach (MDisk disk in Machine.Load().Disks)
            {
                foreach (MPart part in disk.Partitions.Where(p => p.HasFileSystem || p.DriveLetter != ""))
                {
                    var path = new ObjectPath { DiskNumber = disk.Number, PartitionNumber = part.Number };
                    links.Add(new MSFT_PartitionToVolume { Partition = path, Volume = path });
                }
            }
            return links;
        }

        public ObjectPath Partition { get; private set; }
        public ObjectPath Volume { get; private set; }
    }

    public class MSFT_Volume
    {
        public MSFT_Volume(ObjectPath path)
        {
            MPart part = path.Find();
            DriveLetter = part.DriveLetter == "" ? '\0' : part.DriveLetter[0];
            FileSystem = part.HasFileSystem ? part.FileSystem : "";
            SizeRemaining = part.Free;
        }

        public char DriveLetter { get; private set; }
        public string FileSystem { get; private set; }
        public ulong SizeRemaining { get; private set; }
    }
}
