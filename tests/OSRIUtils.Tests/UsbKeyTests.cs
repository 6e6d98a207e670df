/*
 * Exercises CloudOSRIWrapper.CheckUSBStick and OSRIPartitionWrapper on simulated machines built by
 * MachineFixture, whose disk and partition state the tests read back from machine.json in the
 * working folder. Each machine has a system disk 0 followed by the USB key, which is why lookups
 * use disk 1. Tests run either the whole check and inspect the resulting partitions, or call the
 * wrapper's steps directly to hit each failure code.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.WMI.Storage;
using Newtonsoft.Json.Linq;
using Xunit;

namespace OSRIUtils.Tests
{
    /// <summary>
    /// The USB key check. OSRIPartitionWrapper keeps the key's NTFS volume for the process once found, so
    /// each test runs in a fresh AppDomain. The creation paths end in OSRIUtilities.CopyIconStampToPaths,
    /// which throws there (Assembly.GetEntryAssembly() is null under the test host), so CheckUSBStick
    /// reports false after the volume is made: those tests check the volume and the progress before it.
    /// </summary>
    public class UsbKeyTests
    {
        /// <summary>
        /// As used here, a partition string gives a label, a type, a file system, a size and an
        /// optional drive letter, and "free N" marks unallocated space. The key added last
        /// therefore becomes disk 1.
        /// </summary>
        private static MachineFixture Pc(string key, params string[] partitions)
        {
            return new MachineFixture().Disk("256G SSD NVMe", "ESP esp FAT32 300M S", "OS basic NTFS 100G C").Disk(key, partitions);
        }

        private static bool Check(List<int> progress)
        {
            CloudOSRIMsgTag tag = CloudOSRIMsgTag.EmptyMessage;
            // Progress values are collected in order of report, and the tag starts empty and is
            // passed by ref so the check can set it.
            return CloudOSRIWrapper.Instance.CheckUSBStick((t, value) => progress.Add(value), ref tag);
        }

        [Fact]
        public void CheckUSBStickMakesAMediaVolumeInTheKeysFreeSpace()
        {
            using (Pc("16G - USB", "SOS basic FAT32 2G F", "free 14G"))
            {
                MachineFixture.Fresh(() =>
                {
                    var progress = new List<int>();
                    Check(progress);

                    JObject media = MachineFixture.Part(1, "Media");
                    // Only 20 and 50 are compared because the later steps stop at the exception
                    // described above.
                    Assert.Equal(new[] { 20, 50 }, progress.Take(2));
                    Assert.Equal("NTFS", media["fileSystem"]);
                    Assert.Equal("D", media["driveLetter"]);
                    // The offset equals the 2G FAT32 partition's size, so the volume starts right
                    // after it and takes the whole 14G gap.
                    Assert.Equal(MachineFixture.Bytes("2G"), (ulong)media["offset"]);
                    Assert.Equal(MachineFixture.Bytes("14G"), (ulong)media["size"]);
                    Assert.True(Directory.Exists("D:\\"));
                });
            }
        }

        [Fact]
        public void CheckUSBStickLeavesAKeyWithAnNtfsVolumeAsItIs()
        {
            using (Pc("16G - USB", "SOS basic FAT32 2G F", "Media basic NTFS 10G G", "free 4G"))
            {
                MachineFixture.Fresh(() =>
                {
                    string before = File.ReadAllText("machine.json");
                    var progress = new List<int>();

                    Assert.True(Check(progress));
                    // Jumping from 20 to 100 shows the check finished without creating anything.
                    // The unchanged machine.json confirms no partition was touched.
                    Assert.Equal(new[] { 20, 100 }, progress);
                    Assert.Equal(before, File.ReadAllText("machine.json"));
                });
            }
        }

        [Fact]
        public void CheckUSBStickShrinksAFullKeyToTwoGigabytesFirst()
        {
            using (Pc("16G - USB MBR", "SOS - FAT32 16G F"))
            {
                MachineFixture.Fresh(() =>
                {
                    // A 1 GiB file fits under the 2 GiB target, so the FAT32 partition may be
                    // shrunk.
                    MachineFixture.Put(Path.Combine("F:\\", "sources", "boot.wim"), 1 << 30);
                    Check(new List<int>());

                    JObject media = MachineFixture.Part(1, "Media");
                    Assert.Equal(MachineFixture.Bytes("2G"), (ulong)MachineFixture.Part(1, "SOS")["size"]);
                    Assert.Equal(MachineFixture.Bytes("14G"), (ulong)media["size"]);
                    // The key is MBR, so the new partition carries no GPT type.
                    Assert.Equal("", media["gptType"]);
                    Assert.True(File.Exists(Path.Combine("F:\\", "sources", "boot.wim")));
                });
            }
        }

        [Theory]
        [InlineData("2G", 0)]            // a key of 2 GiB or less is not shrunk
        [InlineData("16G", 3L << 30)]    // nor one whose files need more than 2 GiB
        public void CheckUSBStickRefusesAKeyItCannotShrink(string size, long files)
        {
            using (Pc(size + " - USB", "SOS basic FAT32 " + size + " F"))
            {
                // The file is written before the snapshot so that only the check itself could
                // change machine.json afterwards.
                MachineFixture.Put(Path.Combine("F:\\", "sources", "boot.wim"), files);
                string before = File.ReadAllText("machine.json");
                MachineFixture.Fresh(() => Assert.False(Check(new List<int>())));

                Assert.Equal(before, File.ReadAllText("machine.json"));
            }
        }

        [Fact]
        public void FindsTheKeysNtfsVolumeWithTheMostFreeSpaceAndKeepsIt()
        {
            using (Pc("32G - USB", "SOS basic FAT32 2G F", "Small basic NTFS 20G G", "Big basic NTFS 10G H"))
            {
                // G gets 15 GiB of data, leaving 5 GiB free against H's 10 GiB, so H must be
                // picked although G is larger.
                MachineFixture.Put(Path.Combine("G:\\", "data.bin"), 15L << 30);
                MachineFixture.Fresh(() =>
                {
                    var wrapper = new OSRIPartitionWrapper();

                    // A letter on no disk gives null and disk -1.
                    Assert.Null(wrapper.GetNTFSVolumeLetterInUSB("Q:\\", out int disk));
                    Assert.Equal(-1, disk);
                    Assert.Equal("H:\\", wrapper.GetNTFSVolumeLetterInUSB("F:\\", out disk));
                    Assert.Equal(1, disk);
                    // A fresh wrapper asked about the system disk still returns the remembered H.
                    // The disk number stays -1 because no search ran.
                    Assert.Equal("H:\\", new OSRIPartitionWrapper().GetNTFSVolumeLetterInUSB("C:\\", out disk));
                    Assert.Equal(-1, disk);
                });
            }
        }

        [Fact]
        public void CreatingTheMediaVolumeRefusesKeysWithoutUsableSpace()
        {
            // Disk 1 is filled by one partition, disk 2 is raw, and disk 3 has 4G and 2G of free
            // space split by a partition. This test runs outside Fresh, so it never reaches a
            // successful creation.
            using (Pc("16G - USB", "SOS basic FAT32 16G F").Disk("16G - USB RAW").Disk("16G - USB", "SOS basic FAT32 8G G", "free 4G", "Tools basic FAT32 2G", "free 2G"))
            {
                var wrapper = new OSRIPartitionWrapper();

                // Disk 7 does not exist, so the result is null and free is 0.
                Assert.Null(wrapper.getUnallocatedSize(7, out ulong free));
                Assert.Equal(0UL, free);
                Assert.Equal(USB_FAIL_NTFS.Others, wrapper.CreateNTFSPartiton(null));
                Assert.Equal(USB_FAIL_NTFS.No_UnallocatedSize, wrapper.CreateNTFSPartiton(wrapper.getUnallocatedSize(1, out free)));
                Assert.Equal(USB_FAIL_NTFS.Create_Partition_Fail, wrapper.CreateNTFSPartiton(wrapper.getUnallocatedSize(2, out free)));
                // Disk 3's free space is in two pieces and creation fails. Yet free reports their
                // 6 GiB total, 4G + 2G.
                Assert.Equal(USB_FAIL_NTFS.Create_Partition_Fail, wrapper.CreateNTFSPartiton(wrapper.getUnallocatedSize(3, out free)));
                Assert.Equal(6UL << 30, free);
                // Q:\ is not a volume on the key, so the shrink is refused before any change.
                Assert.Equal(USB_FAIL_NTFS.Others, wrapper.ShrinkAndCreatePartition("Q:\\", MSFT_DISK.GetInstances()[1]));
            }
        }
    }
}
