using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using TorritixExcaliburShareWinRE;
using Xunit;

namespace OSRIUtils.Tests
{
    /// <summary>
    /// Partition recreation from partition_schema_manifest.xml through OSRIPartitionWrapper's indexer. The wrapper
    /// keeps its letters, its second-pass flag and the Cloud SOS skip flag for the process, so each test runs in a
    /// fresh AppDomain, where they start as at boot. The target is disk 0; machine.json is checked after the run.
    /// </summary>
    public class PartitionRecreationTests
    {
        private const long M = 1L << 20, G = 1L << 30;

        // USB SOS reads the schema from the key's largest NTFS volume (G), WinRE and Cloud SOS from the RAM disk (R).
        private static readonly string UsbSchema = Path.Combine("G:\\", "OSRI", "Config", "partition_schema_manifest.xml");
        private static readonly string RamSchema = Path.Combine("R:\\", "Config" + Path.DirectorySeparatorChar + "partition_schema_manifest.xml");

        private static MachineFixture Usb(params string[] target)
        {
            return new MachineFixture("USB_SOS").Disk("256G SSD NVMe", target).Disk("16G - USB", "SOS basic FAT32 2G F", "Media basic NTFS 14G G");
        }

        private static MachineFixture OnBox(string mode, params string[] target)
        {
            return new MachineFixture(mode).Set("ramDisk", "R").Disk("256G SSD NVMe", target);
        }

        /// <summary>
        /// Writes a default layout; an entry is "label size FSType kind weight type", "-" leaving one out.
        /// </summary>
        private static void Schema(string file, params string[] entries)
        {
            string[] names = { "label", "size", "FSType", "kind", "weight", "type" };
            var schema = new XElement("manifest", new XElement("Object", new XElement("disklayouts", new XElement("disklayout",
                new XAttribute("default", "true"),
                entries.Select(e => new XElement("partition", e.Split(' ').Select((v, i) => v == "-" ? null : new XAttribute(names[i], v))))))));
            Restore.Schema(file, schema.ToString());
        }

        private static IEnumerable<Newtonsoft.Json.Linq.JToken> Partitions()
        {
            return MachineFixture.Read()["disks"][0]["partitions"];
        }

        private static string Labels()
        {
            // An unformatted partition has no label: its type stands for it (msr, basic).
            return string.Join(" ", Partitions().Select(p => (string)p["label"] != "" ? (string)p["label"]
                : ((string)p["gptType"]).StartsWith("{E3C9") ? "msr" : "basic"));
        }

        private static long[] Sizes()
        {
            return Partitions().Select(p => (long)p["size"]).ToArray();
        }

        private static string X(string root)
        {
            return Path.Combine(root, "x");
        }

        [Fact]
        public void UsbSosClearsTheDiskAndBuildsTheSchemaInOrder()
        {
            using (Usb("OS basic NTFS 200G C", "Old basic NTFS 56G D"))
            {
                Schema(UsbSchema, "ESP 500M FAT32", "MSR 16M RAW", "OS - NTFS Expand", "WINRETOOLS 1G NTFS", "Image 12G NTFS", "DELLSUPPORT 2G NTFS");
                MachineFixture.Fresh(() =>
                {
                    OSRIDiskDetector.ChooseDisk(0);
                    var progress = new List<int>();
                    var wrapper = new OSRIPartitionWrapper();
                    wrapper.OnRecreating += (sender, e) => progress.Add(e.Percentage);

                    Assert.Equal("D:\\", wrapper[PartitionType.OS]);
                    Assert.Equal(new[] { 7, 17, 22, 27, 41, 56, 70, 85, 100 }, progress);
                    Assert.Equal("C:\\", wrapper[PartitionType.ESP]);
                    Assert.Equal("E:\\", wrapper[PartitionType.OSImage]);
                    Assert.Equal("H:\\", wrapper[PartitionType.TorritixSupport]);
                    // WINRETOOLS is never built from the schema.
                    Assert.Throws<OSRIApplySchemaException>(() => wrapper[PartitionType.WinRE]);
                    Assert.False(OSRIPartitionWrapper.HasPartition(PartitionType.WinRE));
                });

                Assert.Equal("ESP msr OS Image DELLSUPPORT", Labels());
                Assert.Equal(new[] { "C", "", "D", "E", "H" }, Partitions().Select(p => (string)p["driveLetter"]));
                Assert.Equal(new[] { 500 * M, 16 * M, 256 * G - 500 * M - 16 * M - 14 * G, 12 * G, 2 * G }, Sizes());
            }
        }

        [Fact]
        public void SchemaSizesAreBytesUnitsDecimalsOrCalculated()
        {
            using (Usb("OS basic NTFS 200G C", "Image recovery NTFS 20G I").Set("memoryMB", 4096))
            {
                Schema(UsbSchema, "ESP 524288000 FAT32", "MSR 16777216 RAW", "- - RAW Calculate - PRIMARY", "DATA 1.5G NTFS",
                    "Image - NTFS Calculate", "DELLSUPPORT +1G NTFS Calculate", "OS - NTFS");
                MachineFixture.Fresh(() =>
                {
                    OSRIDiskDetector.ChooseDisk(0);
                    Assert.Equal("C:\\", new OSRIPartitionWrapper()[PartitionType.ESP]);
                });

                // The unlabelled RAW entry takes the memory size; Image the disk's own Image size (over 10 GB);
                // DELLSUPPORT its default 0x44400000 plus the "+" buffer; the last partition the rest.
                long[] sizes = { 500 * M, 16 * M, 4 * G, 3 * G / 2, 20 * G, 0x44400000 + G };
                Assert.Equal(sizes.Concat(new[] { 256 * G - sizes.Sum() }), Sizes());
            }
        }

        [Fact]
        public void ExpandEntriesShareTheRestByWeightEvenAfterAShrinkEntry()
        {
            using (Usb("OS basic NTFS 256G C"))
            {
                Schema(UsbSchema, "ESP 500M FAT32", "MSR 16M RAW", "- 10G - Shrink", "OS - NTFS Expand 25%", "DATA - NTFS Expand", "Image 12G NTFS");
                MachineFixture.Fresh(() =>
                {
                    OSRIDiskDetector.ChooseDisk(0);
                    Assert.Equal("D:\\", new OSRIPartitionWrapper()[PartitionType.OS]);
                });

                // What the fixed sizes and the SHRINK amount leave: a quarter to OS, the rest to the last EXPAND;
                // the last partition takes the unallocated space less the SHRINK amount, which stays free.
                long rest = 256 * G - 500 * M - 16 * M - 10 * G - 12 * G;
                Assert.Equal("ESP msr OS DATA Image", Labels());
                Assert.Equal("", (string)Partitions().ElementAt(3)["driveLetter"]);
                Assert.Equal(new[] { 500 * M, 16 * M, rest / 4, rest - rest / 4, 12 * G }, Sizes());
                Assert.Equal(256 * G - 10 * G, Partitions().Last().Value<long>("offset") + 12 * G);
            }
        }

        [Theory]
        [InlineData("OS basic NTFS 100G C", "ESP esp FAT32 500M S")]                                 // ESP not first
        [InlineData("ESP esp FAT32 500M S", "DELLSUPPORT recovery NTFS 2G T", "MSR msr - 16M", "OS basic NTFS 100G C")] // support partition not last
        public void CloudSosClearsADiskWithoutTheFactoryLayoutThenSkipsOneRestart(params string[] layout)
        {
            using (OnBox("CLOUD_SOS", layout))
            {
                Schema(RamSchema, "ESP - FAT32 Calculate", "MSR 16M RAW", "OS - NTFS Expand", "Image - NTFS Calculate", "DELLSUPPORT - NTFS Calculate");
                MachineFixture.Fresh(() =>
                {
                    OSRIDiskDetector.ChooseDisk(0);
                    var wrapper = new OSRIPartitionWrapper();

                    Assert.Equal("D:\\", wrapper[PartitionType.OS]);
                    Assert.Equal("ESP msr OS Image DELLSUPPORT", Labels());
                    Assert.Equal(new[] { 500 * M, 16 * M, 256 * G - 500 * M - 16 * M - 12 * G - 0x44400000, 12 * G, 0x44400000 }, Sizes());
                    MachineFixture.Put(X("D:\\"));
                    MachineFixture.Put(X("E:\\"));
                    string wiped = File.ReadAllText("machine.json");

                    // The restart after a wipe is skipped: the letters stay and nothing is rebuilt.
                    OSRIPartitionWrapper.RestartPartitionRecreatingProcess();
                    Assert.Equal("E:\\", wrapper[PartitionType.OSImage]);
                    Assert.Equal(wiped, File.ReadAllText("machine.json"));

                    // The next one arms the second pass: ESP, Image and support kept, MSR and OS rebuilt.
                    OSRIPartitionWrapper.RestartPartitionRecreatingProcess();
                    Assert.Equal("D:\\", wrapper[PartitionType.OS]);
                    Assert.False(File.Exists(X("D:\\")));
                    Assert.True(File.Exists(X("E:\\")));
                    Assert.Equal("ESP msr OS Image DELLSUPPORT", Labels());
                });
            }
        }

        [Fact]
        public void WinreSosKeepsTheFactoryPartitionsForTheDownloadThenRebuildsTheRest()
        {
            using (OnBox("WINRE_SOS", "ESP esp FAT32 500M S", "MSR msr - 16M", "OS basic NTFS 228.49609375G C", "WINRETOOLS recovery NTFS 1G W",
                "Image recovery NTFS 24G I", "DELLSUPPORT recovery NTFS 2G T"))
            {
                Schema(RamSchema, "ESP - FAT32 Calculate", "MSR 16M RAW", "OS - NTFS Expand", "WINRETOOLS - NTFS Calculate",
                    "Image - NTFS Calculate", "DELLSUPPORT - NTFS Calculate");
                MachineFixture.Put(X("C:\\"));
                MachineFixture.Put(X("I:\\"));
                MachineFixture.Fresh(() =>
                {
                    OSRIPartitionWrapper.SetOnboxCloudRestoreRequitedSize(10 * G);
                    OSRIDiskDetector.ChooseDisk(0);
                    var wrapper = new OSRIPartitionWrapper();

                    // First pass: Image (24 GB, over the 13 GB needed) is kept with WINRETOOLS, the support partition
                    // and the ESP, OS and MSR are spared: nothing changes and it returns there for the download.
                    Assert.Equal("I:\\", wrapper[PartitionType.OSImage]);
                    Assert.Equal("W:\\", wrapper[PartitionType.WinRE]);
                    Assert.Equal("C:\\", wrapper[PartitionType.OS]);
                    Assert.Equal("T:\\", wrapper[PartitionType.TorritixSupport]);
                    Assert.Equal("S:\\", wrapper[PartitionType.ESP]);
                    Assert.Equal("ESP MSR OS WINRETOOLS Image DELLSUPPORT", Labels());
                    Assert.True(File.Exists(X("C:\\")));
                    Assert.True(File.Exists(X("I:\\")));

                    // Second pass: support, ESP and Image kept, MSR and OS rebuilt over the rest, WINRETOOLS's too.
                    OSRIPartitionWrapper.RestartPartitionRecreatingProcess();
                    Assert.Equal("C:\\", wrapper[PartitionType.OS]);
                    Assert.False(OSRIPartitionWrapper.HasPartition(PartitionType.WinRE));
                });

                Assert.Equal("ESP msr OS Image DELLSUPPORT", Labels());
                Assert.Equal(new[] { 500 * M, 16 * M, 230 * G - 516 * M, 24 * G, 2 * G }, Sizes());
                Assert.False(File.Exists(X("C:\\")));
                Assert.True(File.Exists(X("I:\\")));
            }
        }

        [Theory]
        [InlineData("15G", "237.484375G", "ESP MSR OS basic Image DELLSUPPORT", 15, 0)]  // 16 GB free for 15: a temporary partition takes 1
        [InlineData("8G", "244.484375G", "ESP MSR OS Image DELLSUPPORT", 12, 3)]    // 9 GB free for 12: OS gives up 3
        public void WinreSosFitsTheRebuiltTailIntoTheSpaceItFreed(string image, string os, string labels, long imageGB, long shrunkGB)
        {
            using (OnBox("WINRE_SOS", "ESP esp FAT32 500M S", "MSR msr - 16M", "OS basic NTFS " + os + " C", "WINRETOOLS recovery NTFS 1G W",
                "Image recovery NTFS " + image + " I", "DELLSUPPORT recovery NTFS 2G T"))
            {
                Schema(RamSchema, "ESP - FAT32 Calculate", "MSR 16M RAW", "OS - NTFS Expand", "WINRETOOLS - NTFS Calculate",
                    "Image - NTFS Calculate", "DELLSUPPORT - NTFS Calculate");
                MachineFixture.Fresh(() =>
                {
                    // 13 GB to download plus the 3 GB buffer: neither Image is large enough, so it is removed with
                    // WINRETOOLS and rebuilt at its schema size (the disk's own over 10 GB, else 12 GB).
                    OSRIPartitionWrapper.SetOnboxCloudRestoreRequitedSize(13 * G);
                    OSRIDiskDetector.ChooseDisk(0);
                    Assert.Equal("D:\\", new OSRIPartitionWrapper()[PartitionType.OSImage]);
                });

                Assert.Equal(labels, Labels());
                Assert.Equal((long)MachineFixture.Bytes(os) - shrunkGB * G, MachineFixture.Part(0, "OS").Value<long>("size"));
                Assert.Equal(imageGB * G, MachineFixture.Part(0, "Image").Value<long>("size"));
                Assert.Equal(MachineFixture.Part(0, "DELLSUPPORT").Value<long>("offset"), MachineFixture.Part(0, "Image").Value<long>("offset") + imageGB * G);
            }
        }

        [Theory]
        [InlineData("- 2G NTFS Calculate")]  // a CALCULATE entry that is not RAW needs a label
        [InlineData("Extra 2G NTFS")]        // a label of no known kind needs a GUID or a type
        public void ASchemaEntryWithoutLabelOrGuidFailsTheRecreationUntilTheSchemaIsMended(string entry)
        {
            using (Usb("OS basic NTFS 256G C"))
            {
                Schema(UsbSchema, "ESP 500M FAT32", entry, "OS - NTFS");
                MachineFixture.Fresh(() =>
                {
                    string before = File.ReadAllText("machine.json");
                    OSRIDiskDetector.ChooseDisk(0);
                    Assert.Throws<OSRIApplySchemaException>(() => new OSRIPartitionWrapper()[PartitionType.OS]);
                    Assert.Equal(before, File.ReadAllText("machine.json"));
                    Assert.Contains("doesn't have a value", File.ReadAllText(Path.Combine("logs", "osri.log")));

                    // The failed run leaves no letters behind: the next look-up recreates.
                    Schema(UsbSchema, "ESP 500M FAT32", "OS - NTFS");
                    Assert.Equal("D:\\", new OSRIPartitionWrapper()[PartitionType.OS]);
                });
            }
        }
    }
}
