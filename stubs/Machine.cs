// Stand-in for the machine-level helpers of the utilities library (DiskUtils, SystemInfo,
// Drive_Utilities, FileSysUtils, OSUtilities, Utils.IsCyberel) over the simulated machine
// described by machine.json in the current directory (SimulatedMachine.cs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.WMI.Storage;
using Simulated;

namespace utilities
{
    public static class DiskUtils
    {
        /// <summary>One T (a diskmgmt.Disk) for each disk, built from its MSFT_DISK and MSFT_PHYSICALDISK.</summary>
        public static List<T> GetDiskMOMap<T>() where T : diskmgmt.Disk
        {
            Machine machine = Machine.Load();
            return MSFT_DISK.GetInstances()
                .Select(d => (T)Activator.CreateInstance(typeof(T), d, new MSFT_PHYSICALDISK(machine.Disk(d.Number))))
                .ToList();
        }

        /// <summary>Every disk; null when there is none.</summary>
        public static List<diskmgmt.Disk> GetAllDisks()
        {
            List<diskmgmt.Disk> disks = GetDiskMOMap<diskmgmt.Disk>();
            return disks.Count == 0 ? null : disks;
        }

        public static ulong GetDiskTotalSizeInBytes(uint disk)
        {
            return Machine.Load().Disk(disk)?.Size ?? 0;
        }

        /// <summary>The disk's unallocated bytes.</summary>
        public static ulong GetDiskFreeSizeInBytes(uint disk)
        {
            return Machine.Load().Disk(disk)?.Unallocated ?? 0;
        }

        /// <summary>Deletes every partition and leaves the disk uninitialized (RAW).</summary>
        public static bool ClearDisk(int disk)
        {
            Machine machine = Machine.Load();
            MDisk d = machine.Disk((uint)disk);
            if (d == null)
            {
                return false;
            }
            foreach (MPart part in d.Partitions.ToList())
            {
                d.Delete(part);
            }
            d.PartitionStyle = "RAW";
            machine.Save();
            return true;
        }
    }

    public static class SystemInfo
    {
        /// <summary>The machine's memory in MB.</summary>
        public static ulong GetTotalMemSize()
        {
            return Machine.Load().MemoryMB;
        }

        public static string GetPlatformID()
        {
            return Machine.Load().PlatformId;
        }
    }

    public class Volume
    {
        /// <summary>"E:".</summary>
        public string logicalDrive { get; internal set; }
    }

    public static class Drive_Utilities
    {
        /// <summary>A Volume for each lettered volume.</summary>
        public static IEnumerable<Volume> findAllVolumes()
        {
            return Machine.Load().Disks.SelectMany(d => d.Partitions)
                .Where(p => p.DriveLetter != "").Select(p => new Volume { logicalDrive = p.DriveLetter + ":" }).ToList();
        }

        public static bool IsUSBDriver(Volume volume)
        {
            return BusOf(volume) == "USB";
        }

        public static bool IsSDDriver(Volume volume)
        {
            return BusOf(volume) == "SD";
        }

        private static string BusOf(Volume volume)
        {
            return Machine.Load().DiskOf(volume.logicalDrive)?.BusType;
        }
    }

    public static class OSUtilities
    {
        /// <summary>The root ("C:\") of the volume labelled OS, "" when there is none.</summary>
        public static string GetMainOSPartitionLetter()
        {
            MPart os = Machine.Load().Disks.SelectMany(d => d.Partitions)
                .FirstOrDefault(p => p.DriveLetter != "" && string.Equals(p.Label, "OS", StringComparison.OrdinalIgnoreCase));
            return os == null ? "" : Machine.Root(os.DriveLetter);
        }
    }

    public static class FileSysUtils
    {
        /// <summary>Every file under the folder, at any depth (none when it is missing).</summary>
        public static List<FileInfo> ScanFolderFiles(string path)
        {
            var dir = new DirectoryInfo(path);
            return dir.Exists ? dir.GetFiles("*", SearchOption.AllDirectories).ToList() : new List<FileInfo>();
        }

        /// <summary>Removes the empty folders under path, and path itself when it ends up empty.</summary>
        public static void RemoveEmptyFolders(string path)
        {
            foreach (string dir in Directory.GetDirectories(path))
            {
                RemoveEmptyFolders(dir);
            }
            if (!Directory.EnumerateFileSystemEntries(path).Any())
            {
                Directory.Delete(path);
            }
        }
    }

    public static partial class Utils
    {
        /// <summary>True when the machine's make (machine.json) is Cyberel.</summary>
        public static bool IsCyberel()
        {
            return string.Equals(Machine.Load().Make, "Cyberel", StringComparison.OrdinalIgnoreCase);
        }
    }
}
