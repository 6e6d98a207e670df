// Stand-in for the partition information part of the shared WinRE library
// (TorritixExcaliburShareWinRE): the recovery OS's source drive, partition kinds by label and the
// download place of a network boot, over the simulated machine (machine.json, SimulatedMachine.cs).
using System;
using System.Linq;
using Simulated;

namespace TorritixExcaliburShareWinRE
{
    public static class PartitionInfoMng
    {
        /// <summary>
        /// When booted from the USB key (bootMode USB_SOS): the root ("F:\") of its boot volume, the
        /// first lettered FAT32 volume on a USB or SD disk. Otherwise "".
        /// </summary>
        public static string GetSourceDrive()
        {
            Machine machine = Machine.Load();
            MPart boot = machine.Disks.Where(d => d.BusType == "USB" || d.BusType == "SD").OrderBy(d => d.Number)
                .SelectMany(d => d.Partitions).FirstOrDefault(p => p.DriveLetter != "" && p.FileSystem == "FAT32");
            return SOSCore.SOSUtils.SOSBootMode == SOSCore.SOSBootMode.USB_SOS && boot != null ? Machine.Root(boot.DriveLetter) : "";
        }

        /// <summary>The kind of partition a label names (the labels OSRIPartitionCollection knows).</summary>
        public static PartitionType GetPartitionType(string label)
        {
            switch ((label ?? "").ToUpperInvariant())
            {
                case "OS": return PartitionType.OS;
                case "ESP": return PartitionType.ESP;
                case "DELLSUPPORT": return PartitionType.TorritixSupport;
                case "IMAGE": return PartitionType.OSImage;
                case "WINRETOOLS": return PartitionType.WinRE;
                default: return PartitionType.Unknown;
            }
        }
    }

    public static class ProgramsInfo
    {
        /// <summary>Where the firmware's network boot put the downloaded files: the RAM disk's root.</summary>
        public static string CloudSOSDefaultDownloadPath
        {
            get { return diskmgmt.PartitionUtils.GetDrivePath(@"\device\SOSRamDisk"); }
        }
    }
}
