/*
 * Checks the cleanup and system-info steps of OSRIUtilities and OSRISysInfoManifestParser on a
 * simulated machine. The machine has an internal disk (ESP S:, OS C:, Image E:) and a USB key (SOS
 * F:, Media G:). The boot mode given to the fixture decides whether the key is touched: under
 * USB_SOS it is cleaned and its system info is found, while under WINRE_SOS or CLOUD_SOS it is
 * left alone. Image-partition cleanup works on the disk passed to OSRIDiskDetector.ChooseDisk and
 * on the partitions found by a scan, so those calls must come first.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace OSRIUtils.Tests
{
    public class CleanupTests
    {
        /// <summary>
        /// Disk strings give size, media and bus. Partition strings give label, type, file system
        /// ("-" for none), size and an optional letter.
        /// </summary>
        private static MachineFixture Pc(string bootMode = "USB_SOS")
        {
            return new MachineFixture(bootMode)
                .Disk("256G SSD NVMe", "ESP esp FAT32 300M S", "OS basic NTFS 100G C", "Image recovery NTFS 20G E")
                .Disk("32G - USB", "SOS basic FAT32 2G F", "Media basic NTFS 30G G");
        }

        [Fact]
        public void RemovesTheAppsAndDriversFromTheKeysNtfsVolume()
        {
            using (Pc())
            {
                // One file goes into each of apps, drivers and os; only the os folder may survive
                // the cleanup.
                foreach (string folder in new[] { @"osri\apps", @"osri\drivers", @"osri\os" })
                {
                    MachineFixture.Put(Path.Combine("G:\\", folder, "file.bin"));
                }
                // OSRIPartitionWrapper keeps the key's NTFS volume for the process: look it up afresh.
                MachineFixture.Fresh(OSRIUtilities.CleanAppsAndDriversFromUSB);

                Assert.Equal(new[] { Path.Combine("G:\\", @"osri\os") }, Directory.GetDirectories("G:\\"));
            }
        }

        [Fact]
        public void LeavesTheKeyAloneWhenNotBootedFromIt()
        {
            // Under WINRE_SOS the key is not treated as the boot source, so its apps folder stays.
            using (Pc("WINRE_SOS"))
            {
                string apps = MachineFixture.Put(Path.Combine("G:\\", @"osri\apps", "file.bin"));
                OSRIUtilities.CleanAppsAndDriversFromUSB();

                Assert.True(File.Exists(apps));
            }
        }

        [Fact]
        public void CleansTheImagePartitionOfTheChosenDiskDownToTheDownloadedFiles()
        {
            using (Pc())
            {
                // Listed files survive and all others are deleted. Folders left empty, and folders
                // that were already empty, are removed too, so of E:\ only osri\os remains.
                string[] kept = { Path.Combine("E:\\", "osri", "os", "image.wim"), Path.Combine("E:\\", "manifest.xml") };
                string[] gone = { Path.Combine("E:\\", "osri", "apps", "old.msi"), Path.Combine("E:\\", "logs", "a", "old.log") };
                foreach (string file in kept.Concat(gone))
                {
                    MachineFixture.Put(file);
                }
                Directory.CreateDirectory(Path.Combine("E:\\", "empty"));
                OSRIDiskDetector.ChooseDisk(0);
                PartitionCollectionTests.Scan(0);

                OSRIUtilities.CleanupImagePartition(kept.Select(f => new FileInfo(f).FullName).ToList());

                Assert.All(kept, f => Assert.True(File.Exists(f), f));
                Assert.All(gone, f => Assert.False(File.Exists(f), f));
                Assert.Equal(new[] { "osri" }, Directory.GetDirectories("E:\\").Select(Path.GetFileName));
                Assert.Equal(new[] { "os" }, Directory.GetDirectories(Path.Combine("E:\\", "osri")).Select(Path.GetFileName));
            }
        }

        [Fact]
        public void FormatsAnEmptyImagePartition()
        {
            using (MachineFixture pc = Pc())
            {
                // disks[0] partitions[2] is the Image partition in the Pc layout. Marking it FAT32
                // lets the test see that the cleanup reformats it as NTFS.
                pc.Json["disks"][0]["partitions"][2]["fileSystem"] = "FAT32";
                pc.Save();
                Directory.CreateDirectory(Path.Combine("E:\\", "empty", "deeper"));
                OSRIDiskDetector.ChooseDisk(0);
                PartitionCollectionTests.Scan(0);

                // With nothing to keep, the partition is formatted rather than emptied file by
                // file, which also removes nested empty folders.
                OSRIUtilities.CleanupImagePartition(new List<string>());

                Assert.Equal("NTFS", MachineFixture.Part(0, "Image")["fileSystem"]);
                Assert.Empty(Directory.GetFileSystemEntries("E:\\"));
            }
        }

        [Fact]
        public void FindsTheBootableRemovableDriveAndTheSystemInfoOnIt()
        {
            // The extra SD disk adds a second removable drive, H:. Before any boot loader exists,
            // no system-info path is found and an empty string is returned.
            using (Pc().Disk("8G - SD", "Card basic FAT32 8G H"))
            {
                Assert.Equal("", OSRISysInfoManifestParser.GetOSRISysInfoPathFromPluggedInDisk());

                // The boot loader is found where the caller looks: "H:" + @"\EFI\Boot\bootx64.efi".
                foreach (string root in new[] { "C:", "H:" })
                {
                    // C: also carries a boot loader but lies on the internal disk, so only the
                    // removable H: is reported.
                    MachineFixture.Put(root + @"\EFI\Boot\bootx64.efi");
                }

                Assert.True(OSRIUtilities.GetBootableDriveName(out string drive));
                Assert.Equal("H:\\", drive);
                Assert.Equal(Path.Combine("H:\\", @"OSRI\Config\systeminfo.xml"), OSRISysInfoManifestParser.GetOSRISysInfoPathFromPluggedInDisk());
            }
        }

        [Fact]
        public void RegistersThisPlatformInTheKeysSystemInfo()
        {
            using (Pc())
            {
                // The system info lives on the key's SOS volume F:, not on its NTFS Media volume
                // G:.
                string file = Path.Combine("F:\\", @"OSRI\Config\systeminfo.xml");

                Assert.True(OSRISysInfoManifestParser.GetSysInfoPath(out string path));
                Assert.Equal(file, path);
                Assert.True(OSRISysInfoManifestParser.Instance.UpdateOsSysInfoFile());
                Assert.True(OSRISysInfoManifestParser.Instance.UpdateOsSysInfoFile("0C0D"));
                // IDs are normalised: the 0x prefix and the h suffix are dropped and letters are
                // upper-cased. The element ends up holding only the two given IDs, with 0A1B
                // listed before 0C0D although it was added after it.
                Assert.True(OSRISysInfoManifestParser.Instance.UpdateOsSysInfoFile("0x0a1bh"));

                Assert.Equal("0A1B,0C0D", (string)XDocument.Parse(File.ReadAllText(file)).Root.Element("AdditionalSupportedPlatforms"));
            }
        }

        [Fact]
        public void HasNoSystemInfoWhenNotBootedFromTheKey()
        {
            using (Pc("CLOUD_SOS"))
            {
                // The path comes back as an empty string, not null, and the update fails.
                Assert.False(OSRISysInfoManifestParser.GetSysInfoPath(out string path));
                Assert.Equal("", path);
                Assert.False(OSRISysInfoManifestParser.Instance.UpdateOsSysInfoFile("0C0D"));
            }
        }
    }
}
