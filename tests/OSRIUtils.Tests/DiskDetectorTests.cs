/*
 * Checks how OSRIDiskDetector lists the disks a recovery can target and which one it recommends,
 * using disks described to MachineFixture. Removable disks, disks of unknown media and disks below
 * 55G are left out. The recommendation goes by content first (Windows with an ESP, then Windows,
 * then blank, then user data), then SSD over HDD, then the larger size, then the lower number.
 * ChooseDisk stores the chosen disk, and later calls such as CurrentDiskNumber and GetDSPPartition
 * read it.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace OSRIUtils.Tests
{
    public class DiskDetectorTests
    {
        /// <summary>
        /// This kernel file marks a volume as holding Windows, which the first test reports as
        /// Windows10.
        /// </summary>
        private const string Windows10File = @"Windows\System32\ntoskrnl.exe";
        private static readonly string[] WindowsLayout = { "ESP esp FAT32 300M S", "MSR msr - 16M", "OS basic NTFS 100G C" };

        /// <summary>
        /// Turns the recommended index within the returned list into a disk number. For example,
        /// index 1 in the list of disks 0, 1 and 4 gives 1, and a negative index gives -1.
        /// </summary>
        private static int Recommended(out List<OSRIDiskItem> disks)
        {
            disks = OSRIDiskDetector.GetValidDisks(out int choice);
            return choice < 0 ? -1 : (int)disks[choice].Number;
        }

        [Fact]
        public void ListsTheTargetDisksAndRecommendsTheWindowsOneForTheUserToChoose()
        {
            using (new MachineFixture()
                .Disk("500G HDD SATA")
                .Disk("256G SSD NVMe", WindowsLayout)
                .Disk("32G SSD SATA")
                .Disk("64G SSD USB")
                .Disk("128G HDD SATA", "Data basic NTFS 100G D"))
            {
                MachineFixture.Put(Path.Combine("C:\\", Windows10File), 1 << 20);
                MachineFixture.Put(Path.Combine("D:\\", "photo.jpg"));

                int number = Recommended(out List<OSRIDiskItem> disks);
                OSRIDiskDetector.ChooseDisk(number);

                // Disk 2 is too small and disk 3 is on USB, so only 0, 1 and 4 are listed. Disk 1,
                // with Windows, beats disk 4, which holds only user data.
                Assert.Equal(new uint[] { 0, 1, 4 }, disks.Select(d => d.Number));
                Assert.Equal(new[] { "Disk 0, 500 GB", "Disk 1, 256 GB", "Disk 4, 128 GB" }, disks.Select(d => d.ToString()));
                Assert.Equal(new[] { false, true, false }, disks.Select(d => d.IsRecommended));
                Assert.Equal(OSRIDiskDataType.Windows10, disks[1].DataType);
                Assert.Equal(1, OSRIDiskDetector.CurrentDiskNumber());
                // Serials follow disk numbers, so disk 1 is SN0001, and a disk number that does
                // not exist gives null.
                Assert.Equal("SN0001", OSRIDiskDetector.GetDiskInfo(1).SerialNumber);
                Assert.Null(OSRIDiskDetector.GetDiskInfo(9));
            }
        }

        /// <summary>
        /// Builds one 50G OS volume with the given letter, preceded by an unlettered ESP for the
        /// windows+esp state.
        /// </summary>
        private static string[] Layout(string state, string letter)
        {
            string os = "OS basic NTFS 50G " + letter;
            return state == "windows+esp" ? new[] { "ESP esp FAT32 300M", os } : new[] { os };
        }

        /// <summary>
        /// In the rows, windows+esp beats windows, windows beats blank, and blank beats a disk with
        /// data, so a disk holding user files ranks lowest.
        /// </summary>
        [Theory]
        [InlineData("windows", "windows+esp", 1)]
        [InlineData("blank", "windows", 1)]
        [InlineData("data", "blank", 1)]
        [InlineData("windows", "data", 0)]
        public void RecommendsByPoints(string first, string second, int expected)
        {
            // Same media and size, so a tie would go to disk 0.
            using (new MachineFixture().Disk("100G HDD SATA", Layout(first, "C")).Disk("100G HDD SATA", Layout(second, "D")))
            {
                foreach (var disk in new[] { new[] { first, "C:\\" }, new[] { second, "D:\\" } })
                {
                    if (disk[0] != "blank")
                    {
                        // A blank disk keeps its empty volume, data puts a plain file on it, and
                        // windows puts the kernel file on it.
                        MachineFixture.Put(Path.Combine(disk[1], disk[0] == "data" ? "notes.txt" : Windows10File));
                    }
                }

                Assert.Equal(expected, Recommended(out _));
            }
        }

        [Theory]
        [InlineData("100G SSD SATA", "200G HDD SATA", 0)]  // on a tie an SSD beats a larger HDD
        [InlineData("200G HDD SATA", "100G SSD SATA", 1)]
        [InlineData("100G HDD SATA", "200G HDD SATA", 1)]  // then the larger disk wins
        [InlineData("200G SSD NVMe", "100G SSD NVMe", 0)]
        [InlineData("100G SSD NVMe", "100G SSD NVMe", 0)]  // and the lower number on an exact tie
        public void BreaksTiesByMediaThenSize(string first, string second, int expected)
        {
            // Disks without partitions score the same on content, so only the tie rules decide.
            using (new MachineFixture().Disk(first).Disk(second))
            {
                Assert.Equal(expected, Recommended(out _));
            }
        }

        [Fact]
        public void LeavesOutRemovableSmallAndUnknownDisks()
        {
            // The USB, SD, 54.9G and unknown-media ("-") disks are left out, so the 55G HDD, disk
            // 4, is the only disk listed and is recommended.
            using (new MachineFixture().Disk("64G SSD USB").Disk("64G SSD SD").Disk("54.9G SSD SATA").Disk("64G - SATA").Disk("55G HDD SATA"))
            {
                Assert.Equal(4, Recommended(out List<OSRIDiskItem> disks));
                Assert.Single(disks);
            }
        }

        [Fact]
        public void EnumeratesLetteredVolumesAndPartitionOffsetsByDisk()
        {
            using (new MachineFixture()
                .Disk("100G HDD SATA", "ESP esp FAT32 1G", "OS basic NTFS 50G C", "free 9G", "Data basic NTFS 10G E")
                .Disk("100G HDD SATA", "Raw basic - 10G"))
            {
                var volumes = OSRIDiskDetector.EnumerateVolumeNames();
                var schema = OSRIDiskDetector.EnumerateDiskSchema();

                // Volumes are grouped by disk number, with only lettered ones, in order; disk 1's
                // unlettered raw partition gives it no entry. The schema is keyed by serial and
                // lists partition offsets: ESP at 0, OS at 1G, and Data at 1G + 50G + 9G free =
                // 60G.
                Assert.Equal(new[] { "C:\\", "E:\\" }, volumes[0]);
                Assert.False(volumes.ContainsKey(1));
                Assert.Equal(new[] { "SN0000", "SN0001" }, schema.Keys);
                Assert.Equal(new ulong[] { 0, 1UL << 30, 60UL << 30 }, schema["SN0000"]);
            }
        }

        [Fact]
        public void DetectsWindowsOnAnyVolumeAndTheEspByItsType()
        {
            using (new MachineFixture().Disk("100G HDD SATA", "OS basic NTFS 50G C", "Data basic NTFS 10G E", "ESP basic FAT32 1G"))
            {
                MachineFixture.Put(Path.Combine("E:\\", Windows10File));
                OSRIDiskItem disk = OSRIDiskDetector.GetDiskInfo(0);

                // Windows is found on E: although that volume is not labelled OS, and a partition
                // labelled ESP but of basic type does not count as an ESP.
                OSRIDiskDetector.DetectDiskData(disk, new List<string> { "C:\\", "E:\\" }, out bool windows, out bool esp);
                Assert.True(windows);
                Assert.False(esp);

                // Only the volumes passed in are searched, so without E: no Windows is found.
                OSRIDiskDetector.DetectDiskData(disk, new List<string> { "C:\\" }, out windows, out esp);
                Assert.False(windows);
            }
        }

        [Fact]
        public void FindsTheSupportPartitionOfTheChosenDiskByLabelAndType()
        {
            using (new MachineFixture()
                .Disk("100G HDD SATA", "DELLSUPPORT basic NTFS 1G D")
                .Disk("100G HDD SATA", "DELLSUPPORT recovery NTFS 1G E", "Dellsupport recovery NTFS 1G F"))
            {
                // Disk 1 has two recovery-type partitions with the label in different case, and
                // the later one, F, is reported.
                OSRIDiskDetector.ChooseDisk(1);
                OSRIDiskDetector.GetDSPPartition();
                Assert.Equal("F", OSRIDiskDetector.DSPDriveLetter);

                // Disk 0's partition has the label but not the type: no letter, not disk 1's.
                OSRIDiskDetector.ChooseDisk(0);
                OSRIDiskDetector.GetDSPPartition();
                Assert.Equal("", OSRIDiskDetector.DSPDriveLetter);
            }
        }
    }
}
