/*
 * Tests OSRIPartitionCollection against simulated machines built with MachineFixture, each test
 * writing its own machine.json in a fresh folder. Scan sets which disk the collection holds,
 * because it keeps its first scanned disk across instances until Clean. The cases check look-up by
 * label, the Cloud SOS check of the ESP and support partition, and the measure of unallocated
 * space after the user's partitions.
 */
using System;
using Xunit;

namespace OSRIUtils.Tests
{
    public class PartitionCollectionTests
    {
        private static readonly string[] Factory =
        {
            "ESP esp FAT32 300M S", "MSR msr - 16M", "OS basic NTFS 100G C", "image basic NTFS 20G D", "free 30G",
            "WINRETOOLS recovery NTFS 1G", "Image recovery NTFS 10G E", "DELLSUPPORT recovery NTFS 5G F",
        };

        /// <summary>The collection keeps the first disk it scanned until Clean: scan this one.</summary>
        public static OSRIPartitionCollection Scan(uint disk)
        {
            // This first construction and the Clean after it drop whatever disk an earlier test
            // left in the collection, so the third construction scans the disk asked for.
            new OSRIPartitionCollection(disk);
            OSRIPartitionCollection.Clean();
            return new OSRIPartitionCollection(disk);
        }

        [Fact]
        public void SortsTheDisksPartitionsByLabelAndTypeUntilCleaned()
        {
            using (new MachineFixture().Disk("256G SSD NVMe", Factory).Disk("64G SSD SATA", "OS basic NTFS 60G G"))
            {
                OSRIPartitionCollection partitions = Scan(0);

                foreach (string name in new[] { "ESP", "MSR", "OS", "WINRETOOLS", "Image", "DELLSUPPORT" })
                {
                    Assert.True(partitions.ContainsPartition(name), name);
                }
                Assert.Equal("E", partitions["Image"].DriveLetter);
                // The basic partition labelled "image" is not kept, so the indexer gives null for
                // it, while "Image" finds the recovery partition lettered E.
                Assert.Null(partitions["image"]);
                Assert.True(partitions.IsTorritixPartitionForCloudSos("ESP"));
                Assert.False(partitions.IsTorritixPartitionForCloudSos("OS"));
                // 30L << 30 is the 30 GiB "free 30G" gap that follows the last basic partition.
                Assert.Equal(30L << 30, partitions.GetUserAffectedUnallocatedFreeSpaceSizeInBytes());

                // Disk 1's OS partition has letter G, but disk 0 is still held, so this gives disk
                // 0's OS on C until Clean.
                Assert.Equal("C", new OSRIPartitionCollection(1)["OS"].DriveLetter);
                OSRIPartitionCollection.Clean();
                Assert.Equal("G", new OSRIPartitionCollection(1)["OS"].DriveLetter);
            }
        }

        /// <summary>
        /// On the 200G disk: 200 - 1 - 1 - 48 = 150; the 10G gap sits before Image; the 11G gap
        /// sits before Image with no ESP; 200 - 1 = 199.
        /// </summary>
        [Theory]
        [InlineData(150, "ESP esp FAT32 1G", "MSR msr - 1G", "OS basic NTFS 48G")]       // nothing after the OS: to the disk's end
        [InlineData(10, "ESP esp FAT32 1G", "free 10G", "Image recovery NTFS 10G")]   // no basic data: from the ESP to the next partition
        [InlineData(11, "free 11G", "Image recovery NTFS 10G")]                       // nor ESP: up to the first hidden partition
        [InlineData(199, "ESP esp FAT32 1G")]                                         // nor hidden partition: to the disk's end
        public void MeasuresTheUnallocatedSpaceAfterTheLastUserPartition(int gigabytes, params string[] layout)
        {
            using (new MachineFixture().Disk("200G HDD SATA", layout))
            {
                Assert.Equal((long)gigabytes << 30, Scan(0).GetUserAffectedUnallocatedFreeSpaceSizeInBytes());
            }
        }

        [Theory]
        [InlineData(true, "ESP esp FAT32 1G", "OS basic NTFS 10G", "DELLSUPPORT recovery NTFS 5G")]
        [InlineData(true, "ESP esp FAT32 1G", "DELLSUPPORT recovery NTFS 5G", "Data basic FAT32 10G")]
        [InlineData(false, "ESP esp FAT32 1G", "DELLSUPPORT recovery NTFS 5G", "Data basic - 10G")]
        [InlineData(false, "DELLSUPPORT recovery NTFS 5G", "ESP esp FAT32 1G", "OS basic NTFS 10G", "Data basic NTFS 10G")]
        [InlineData(false, "ESP esp FAT32 1G", "DELLSUPPORT recovery NTFS 5G", "OS basic NTFS 10G", "Data basic NTFS 10G")]
        public void PlacesTheSupportPartitionLastOrBeforeOneDataVolume(bool placed, params string[] layout)
        {
            using (new MachineFixture().Disk("100G HDD SATA", layout))
            {
                OSRIPartitionCollection partitions = Scan(0);

                // The ESP is accepted only when it is the disk's first partition, as in every
                // layout here but the fourth.
                Assert.Equal(layout[0].StartsWith("ESP"), partitions.IsTorritixPartitionForCloudSos("ESP"));
                // A well placed support partition goes on to the size check, which needs the Windows
                // system folder and throws under Mono on Linux; a misplaced one is refused before it.
                if (placed)
                {
                    Assert.Throws<ArgumentException>(() => partitions.IsTorritixPartitionForCloudSos("DELLSUPPORT"));
                }
                else
                {
                    // The refused rows have the support partition first, before an unformatted
                    // data volume, or before two data volumes.
                    Assert.False(partitions.IsTorritixPartitionForCloudSos("DELLSUPPORT"));
                }
            }
        }
    }
}
