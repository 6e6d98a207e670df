// The simulated machine that every device stand-in works on: the PC is the current
// directory, described by machine.json there; the volume with letter X is the folder "X:\" beside it.
// Stand-ins read the description on every call and save it after every change (no cache).
//
// Internal API (namespace Simulated):
//   Machine.Load()              the description (an empty machine when there is no machine.json)
//   machine.Save()              writes it back
//   machine.Disk(n)             disk number n, or null;  MDisk.Part(n): its partition number n, or null
//   machine.Volume(letter)      the partition whose volume has that letter ("E" or "E:\"), or null
//   machine.DiskOf(letter)      the disk holding that volume, or null
//   machine.LetterInUse(l)      a partition or the RAM disk holds letter l
//   MDisk.Create(size, gptType) places a partition in the first free gap that holds it (size 0: the
//                               largest gap), numbered with the lowest free number; null when none
//   MDisk.Delete(p), MPart.Format(fs, label), MPart.SetLetter(l) keep the volume folders in step
//   MDisk.Unallocated           size less the partitions;  MPart.Used / Free: bytes of the files in
//                               its folder / size less those (0 for a partition without file system)
//   Gpt.Esp, Msr, Basic, Recovery: type GUIDs as MSFT_PARTITION.GptType gives them ("{...}")
//
// What the stand-ins read from it: the USB key's boot volume (PartitionInfoMng.GetSourceDrive, bootMode
// USB_SOS only) is the first lettered FAT32 volume on a USB or SD disk; the OS volume
// (OSUtilities.GetMainOSPartitionLetter) is the lettered one labelled OS; the download place of a
// network boot (ProgramsInfo.CloudSOSDefaultDownloadPath) is the RAM disk's root "R:\"; a volume is a
// partition with a file system or a letter; a disk has no reserved areas (partitions may start at 0).
//
// machine.json (camelCase; sizes and offsets in bytes):
//   platformId, make, memoryMB, bootMode (USB_SOS | WINRE_SOS | CLOUD_SOS), ramDisk (letter of
//   \device\SOSRamDisk), firmware { bootMode (UEFI | Legacy), legacyRom, secureBoot } (stubs/Boot.cs),
//   disks [ { number, model, serialNumber, size, mediaType (HDD | SSD), busType (SATA | NVMe | USB | SD),
//            partitionStyle (GPT | MBR | RAW), partitions [ { number, offset, size, gptType ("{GUID}",
//            "" on MBR), label, fileSystem (NTFS, FAT32, ...; "" for none), driveLetter ("E" or ""),
//            isActive } ] } ]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Simulated
{
    internal static class Gpt
    {
        public const string Esp = "{C12A7328-F81F-11D2-BA4B-00A0C93EC93B}";
        public const string Msr = "{E3C9E316-0B5C-4DB8-817D-F92DF00215AE}";
        public const string Basic = "{EBD0A0A2-B9E5-4433-87C0-68B6B72699C7}";
        public const string Recovery = "{DE94BBA4-06D1-4D40-A16A-BFD50179D6AC}";
    }

    internal class Firmware
    {
        public string BootMode { get; set; } = "UEFI";
        public bool LegacyRom { get; set; }
        public bool SecureBoot { get; set; }
    }

    internal class Machine
    {
        public const string FileName = "machine.json";

        private static readonly JsonSerializerSettings s_settings = new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
            Formatting = Formatting.Indented,
        };

        public string PlatformId { get; set; } = "";
        public string Make { get; set; } = "";
        public ulong MemoryMB { get; set; }
        public string BootMode { get; set; } = "";
        public string RamDisk { get; set; } = "";
        public Firmware Firmware { get; set; } = new Firmware();
        public List<MDisk> Disks { get; set; } = new List<MDisk>();

        public static Machine Load()
        {
            return File.Exists(FileName)
                ? JsonConvert.DeserializeObject<Machine>(File.ReadAllText(FileName), s_settings)
                : new Machine();
        }

        public void Save()
        {
            File.WriteAllText(FileName, JsonConvert.SerializeObject(this, s_settings));
        }

        public MDisk Disk(uint number)
        {
            return Disks.FirstOrDefault(d => d.Number == number);
        }

        public MPart Volume(string letter)
        {
            return Disks.SelectMany(d => d.Partitions).FirstOrDefault(p => Holds(p, letter));
        }

        public MDisk DiskOf(string letter)
        {
            return Disks.FirstOrDefault(d => d.Partitions.Any(p => Holds(p, letter)));
        }

        private static bool Holds(MPart part, string letter)
        {
            return !string.IsNullOrEmpty(letter) && part.DriveLetter != ""
                && string.Equals(part.DriveLetter, letter.Substring(0, 1), StringComparison.OrdinalIgnoreCase);
        }

        public bool LetterInUse(string letter)
        {
            return Volume(letter) != null || string.Equals(RamDisk, letter, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The folder of a volume: "E:\" in the current directory.</summary>
        public static string Root(string letter)
        {
            return letter + ":\\";
        }
    }

    internal class MDisk
    {
        public uint Number { get; set; }
        public string Model { get; set; } = "";
        public string SerialNumber { get; set; } = "";
        public ulong Size { get; set; }
        public string MediaType { get; set; } = "";
        public string BusType { get; set; } = "";
        public string PartitionStyle { get; set; } = "RAW";
        public List<MPart> Partitions { get; set; } = new List<MPart>();

        public ulong Unallocated
        {
            get { return Size - Partitions.Aggregate(0UL, (sum, p) => sum + p.Size); }
        }

        public MPart Part(uint number)
        {
            return Partitions.FirstOrDefault(p => p.Number == number);
        }

        public MPart Create(ulong size, string gptType)
        {
            var gaps = new List<Tuple<ulong, ulong>>();
            ulong at = 0;
            foreach (MPart p in Partitions.OrderBy(p => p.Offset))
            {
                if (p.Offset > at) gaps.Add(Tuple.Create(at, p.Offset - at));
                at = Math.Max(at, p.Offset + p.Size);
            }
            if (Size > at) gaps.Add(Tuple.Create(at, Size - at));
            Tuple<ulong, ulong> gap = size == 0
                ? gaps.OrderByDescending(g => g.Item2).FirstOrDefault()
                : gaps.FirstOrDefault(g => g.Item2 >= size);
            if (gap == null || PartitionStyle == "RAW")
            {
                return null;
            }
            uint number = 1;
            while (Partitions.Any(p => p.Number == number)) number++;
            var part = new MPart
            {
                Number = number, Offset = gap.Item1, Size = size == 0 ? gap.Item2 : size,
                GptType = PartitionStyle == "GPT" ? gptType : "",
            };
            Partitions.Add(part);
            Partitions.Sort((a, b) => a.Offset.CompareTo(b.Offset));
            return part;
        }

        public void Delete(MPart part)
        {
            part.SetLetter("");
            Partitions.Remove(part);
        }
    }

    internal class MPart
    {
        public uint Number { get; set; }
        public ulong Offset { get; set; }
        public ulong Size { get; set; }
        public string GptType { get; set; } = "";
        public string Label { get; set; } = "";
        public string FileSystem { get; set; } = "";
        public string DriveLetter { get; set; } = "";
        public bool IsActive { get; set; }

        [JsonIgnore]
        public bool HasFileSystem
        {
            get { return FileSystem != "" && FileSystem != "RAW" && FileSystem != "Unknown"; }
        }

        [JsonIgnore]
        public ulong Used
        {
            get
            {
                return DriveLetter == "" ? 0 : (ulong)utilities.FileUtils.GetDirectorySize(new DirectoryInfo(Machine.Root(DriveLetter)), true);
            }
        }

        [JsonIgnore]
        public ulong Free
        {
            get { return HasFileSystem ? Size - Math.Min(Size, Used) : 0; }
        }

        /// <summary>Gives the partition a file system and label; its volume's folder is emptied.</summary>
        public void Format(string fileSystem, string label)
        {
            FileSystem = fileSystem;
            Label = label;
            string root = Machine.Root(DriveLetter);
            if (DriveLetter != "" && Directory.Exists(root))
            {
                Directory.Delete(root, true);
                Directory.CreateDirectory(root);
            }
        }

        /// <summary>Moves the volume's folder to the new letter; "" removes the letter and the folder.</summary>
        public void SetLetter(string letter)
        {
            string old = Machine.Root(DriveLetter);
            if (DriveLetter != "" && Directory.Exists(old))
            {
                if (letter == "") Directory.Delete(old, true);
                else Directory.Move(old, Machine.Root(letter));
            }
            if (letter != "") Directory.CreateDirectory(Machine.Root(letter));
            DriveLetter = letter;
        }
    }
}
