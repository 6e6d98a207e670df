/*
 * Tests the imaging steps of CloudOSRIWrapper on a simulated machine: applying a chosen or
 * searched-for install image, running the DISM culture command through a cmd.exe script in the
 * working directory, laying the SOS loader onto the ESP, and cutting a WINRETOOLS partition off
 * the end of the OS partition. The flow tests go through Restore.UsbPc and Restore.Run, then read
 * the machine's state back through MachineFixture.Part. Tests that reach the wrapper's static
 * state run in MachineFixture.Fresh or Restore.Fresh. Restore.Fresh hands the InlineData values
 * over as args so they reach the new AppDomain.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using Tag = OSRIUtils.CloudOSRIMsgTag;

namespace OSRIUtils.Tests
{
    /// <summary>
    /// Image apply, the SOS boot loader and the WinRE partition. The wrapper and the partition code keep
    /// static state, so the tests that reach it run in a fresh AppDomain.
    /// </summary>
    public class ImagingTests
    {
        /// <summary>
        /// Receives the error tag from flows whose resulting tag these tests never check.
        /// </summary>
        private static Tag s_err;

        /// <summary>A stand-in for Windows' cmd.exe in the current directory, where the library looks for
        /// it here (the system folder is empty under Mono): it writes its arguments to cmd.log.</summary>
        private static void FakeCmd()
        {
            // The script appends its whole argument list to cmd.log. Tests read that file to see
            // which command lines the library ran, and whether it ran any at all.
            File.WriteAllText("cmd.exe", "#!/bin/sh\necho \"$@\" >> cmd.log\n");
            // chmod makes the script executable, and WaitForExit makes sure that is done before
            // the code under test tries to launch it.
            Process.Start("chmod", "+x cmd.exe").WaitForExit();
        }

        [Fact]
        public void ApplyOSImage_AppliesTheImageFromTheBackupHistoryWithItsProgressAndCulture()
        {
            MachineFixture.Fresh(() =>
            {
                using (Restore.UsbPc())
                {
                    FakeCmd();
                    // The USB image only carries the marker "usb image". The later check for
                    // "second" therefore proves that the history image was applied instead of this
                    // one.
                    Restore.Zip(Path.Combine(@"G:\", "osri", "os", "install.wim"), "1/marker.txt", "usb image");
                    // Entries are name/content pairs prefixed with the image index. Images 1 and 2
                    // each get a marker and only image 2 gets second.dll, so the checks show that
                    // index 2 was used.
                    string history = Restore.Zip(Path.Combine(@"G:\", "history.wim"), "1/marker.txt", "first",
                        "2/marker.txt", "second", @"2/Windows\System32/second.dll", "dll");
                    var seen = new List<Tuple<Tag, int>>();

                    // Without a boot manager in the image, the flow stops at the BCD, after the apply.
                    Assert.False(Restore.Run((w, cb) =>
                    {
                        // Chooses image 2 of the history archive, which takes priority over the
                        // install.wim on the USB key.
                        w.SetOSImagePath(Tuple.Create(history, 2));
                        w.SetSystemCultureName("fr-FR");
                        return w.CloudOSRI(cb, ref s_err);
                    }, seen));

                    string os = MachineFixture.Part(0, "OS")["driveLetter"] + ":\\";
                    Assert.Equal("second", File.ReadAllText(Path.Combine(os, "marker.txt")));
                    Assert.True(File.Exists(Path.Combine(os, @"Windows\System32", "second.dll")));
                    // ApplyImage progress must have been reported exactly twice: 50, then 100.
                    Assert.Equal(new[] { 50, 100 }, seen.Where(s => s.Item1 == Tag.ApplyImage).Select(s => s.Item2).ToArray());
                    Assert.Contains("/Set-SKUIntlDefaults:fr-FR", File.ReadAllText("cmd.log"));
                }
            });
        }

        /// <summary>Each archive named in files holds image 1 with a file named after the archive.</summary>
        [Theory]
        [InlineData(null, new[] { "b.swm", "b2.swm", @"sub/a.wim" }, new[] { "a.wim" })]  // a .wim first, in any folder
        [InlineData(null, new[] { "b3.swm", "b2.swm", "b.swm" }, new[] { "b.swm", "b2.swm", "b3.swm" })]  // else the first part
        [InlineData("gone.wim", new[] { "a.wim" }, new[] { "a.wim" })]  // a history image that is gone is searched for
        [InlineData(null, new string[0], new string[0])]
        public void GetOSImage_TakesAWimElseTheFirstPartOfASplitImage(string history, string[] files, string[] applied)
        {
            // The lambda runs in another AppDomain, so it reaches history, files and applied only
            // through the serializable args[0..2].
            Restore.Fresh(args =>
            {
                using (Restore.UsbPc())
                {
                    foreach (string file in (string[])args[1])
                    {
                        // Image 1 of each archive holds one file named after the archive, so the
                        // names found on the OS volume reveal which archives were applied.
                        Restore.Zip(Path.Combine(@"G:\", "osri", "os", file), "1/" + Path.GetFileName(file), "");
                    }
                    var expected = (string[])args[2];
                    Tag err = Tag.EmptyMessage;

                    Assert.False(Restore.Run((w, cb) =>
                    {
                        // A null history leaves the choice to the wrapper's search of osri\os. The
                        // "gone.wim" row names a file that does not exist, which exercises the
                        // same search.
                        w.SetOSImagePath(args[0] == null ? null : Tuple.Create(Path.Combine(@"G:\", (string)args[0]), 1));
                        return w.CloudOSRI(cb, ref err);
                    }, new List<Tuple<Tag, int>>()));

                    string os = MachineFixture.Part(0, "OS")["driveLetter"] + ":\\";
                    // Keeps only the .wim and .swm names and sorts them, so the check does not
                    // depend on directory order. For a split image, applying the first part brings
                    // in the files of every part.
                    Assert.Equal(expected, Directory.GetFiles(os).Select(Path.GetFileName).Where(f => f.EndsWith(".wim") || f.EndsWith(".swm")).OrderBy(f => f).ToArray());
                    // With no archive at all, err becomes ApplyImage. Otherwise the flow fails
                    // later without setting err, so it stays EmptyMessage.
                    Assert.Equal(expected.Length == 0 ? Tag.ApplyImage : Tag.EmptyMessage, err);
                }
            }, history, files, applied);
        }

        /// <summary>
        /// The second row appends a shell command to the culture name, and the third is empty. In
        /// both cases cmd.log never appears, showing that such names never reach cmd.exe.
        /// </summary>
        [Theory]
        [InlineData("fr-FR", true)]
        [InlineData("fr-FR & del /q C:\\", false)]
        [InlineData("", false)]
        public void SetSetupUI_RunsDismOnlyForACultureNameOfLettersDigitsAndHyphens(string culture, bool runs)
        {
            using (new MachineFixture())
            {
                FakeCmd();

                CloudOSRIWrapper.Instance.SetSetupUI(@"C:\", culture);

                // cmd.log exists only if the script was run, so its presence shows whether DISM
                // was launched.
                Assert.Equal(runs, File.Exists("cmd.log"));
                if (runs)
                {
                    Assert.Contains("Dism.exe /Image:C:", File.ReadAllText("cmd.log"));
                    Assert.Contains("/Set-SKUIntlDefaults:fr-FR", File.ReadAllText("cmd.log"));
                }
            }
        }

        [Fact]
        public void SetupSOSBCD_LaysTheSourceEfiTreeOverTheEspAndPlacesTheSosLoader()
        {
            // Disk 0 carries the ESP at S:, and the USB disk carries the source FAT32 volume at
            // F:.
            using (new MachineFixture().Disk("256G SSD NVMe", "ESP esp FAT32 300M S").Disk("16G - USB MBR", "SOS - FAT32 2G F"))
            {
                // memtest.efi exists on both roots with different contents, to show that the
                // source copy overwrites the ESP copy.
                Restore.Write(Path.Combine(@"F:\", @"EFI\", "Microsoft", "Boot", "memtest.efi"), "new");
                Restore.Write(Path.Combine(@"F:\", @"EFI\Boot\", "bootx64.efi"), "sos loader");
                Restore.Write(Path.Combine(@"S:\", @"EFI\", "Microsoft", "Boot", "memtest.efi"), "old");
                // BCD exists only on the ESP. Its content surviving shows the source tree is laid
                // over the ESP without removing files the source lacks.
                Restore.Write(Path.Combine(@"S:\", @"EFI\", "Microsoft", "Boot", "BCD"), "store");
                Restore.Write(Path.Combine(@"S:\", "EFI\\Microsoft\\boot\\bootmgfw.efi"), "bootmgfw");

                Assert.True(CloudOSRIWrapper.Instance.SetupSOSBCD(@"S:\", @"F:\"));

                Assert.Equal("new", File.ReadAllText(Path.Combine(@"S:\", @"EFI\", "Microsoft", "Boot", "memtest.efi")));
                Assert.Equal("store", File.ReadAllText(Path.Combine(@"S:\", @"EFI\", "Microsoft", "Boot", "BCD")));
                // The source's EFI\Boot\bootx64.efi ends up in the SOS folder under the ESP's EFI
                // tree.
                Assert.Equal("sos loader", File.ReadAllText(Path.Combine(@"S:\", @"EFI\Torritix\SOS\", "bootx64.efi")));
                // The ESP's own bootmgfw.efi is copied in beside the SOS loader.
                Assert.Equal("bootmgfw", File.ReadAllText(Path.Combine(@"S:\", "EFI\\Torritix\\SOS\\bootmgfw.efi")));
            }
        }

        /// <summary>
        /// Q: is on neither disk, so each row leaves out one root: first the ESP, then the source.
        /// </summary>
        [Theory]
        [InlineData(@"Q:\", @"F:\")]
        [InlineData(@"S:\", @"Q:\")]
        public void SetupSOSBCD_FailsWhenARootIsMissing(string esp, string source)
        {
            using (new MachineFixture().Disk("256G SSD NVMe", "ESP esp FAT32 300M S").Disk("16G - USB MBR", "SOS - FAT32 2G F"))
            {
                Restore.Write(Path.Combine(@"F:\", @"EFI\Boot\", "bootx64.efi"), "sos loader");

                Assert.False(CloudOSRIWrapper.Instance.SetupSOSBCD(esp, source));

                // The ESP stays empty, so a missing root is detected before anything is copied.
                Assert.Empty(Directory.GetFileSystemEntries(@"S:\"));
            }
        }

        /// <summary>
        /// 1 &lt;&lt; 20 is 1048576 bytes. It is computed as an int and then widened to long.
        /// </summary>
        private const long MiB = 1 << 20;

        /// <summary>Disk 0 of that size: a 300 MiB ESP, then the OS partition C: to the end, holding winre.wim
        /// of wimBytes (none when negative).</summary>
        private static MachineFixture ShrinkPc(string disk, string osLabel, long wimBytes)
        {
            // The OS partition takes the whole disk except the 300 MiB ESP. That leaves no free
            // space, so the WinRE partition can only come from shrinking it.
            ulong os = MachineFixture.Bytes(disk) - MachineFixture.Bytes("300M");
            MachineFixture pc = new MachineFixture().Disk(disk + " HDD SATA", "ESP esp FAT32 300M S", osLabel + " basic NTFS " + os + " C");
            // A negative wimBytes means no winre.wim at all. Zero or more writes a file of exactly
            // that size.
            if (wimBytes >= 0)
            {
                MachineFixture.Put(Path.Combine(@"C:\", @"Windows\System32\Recovery", "winre.wim"), wimBytes);
            }
            return pc;
        }

        private static string Shrink(int? disk)
        {
            // Only the OS partition root is set in the parameters. The disk argument is the disk
            // index, and null means no disk was chosen.
            return new WinreBuilder(new CloudOSRIPar { csOsPartition = @"C:\" }).ShrinkOSPartitionForRE(disk);
        }

        /// <summary>
        /// In the 128G row, winre.wim is 420.5 MiB, which rounds down to 420 whole MiB; that is
        /// below 500, so 100 is added, giving 520. In the last row, 1000 MiB plus one byte gives
        /// 1000, plus 1050, which is 2050.
        /// </summary>
        [Theory]
        [InlineData("256G", -1, 990)]  // above 128 GiB: fixed, no winre.wim needed
        [InlineData("128G", 420 * MiB + MiB / 2, 420 + 100)]  // whole MiB of winre.wim, plus 100 below 500 MiB
        [InlineData("64G", 500 * MiB, 500 + 370)]  // plus 370 from 500 MiB
        [InlineData("64G", 1000 * MiB + 1, 1000 + 1050)]  // plus 1050 above 1000 MiB
        public void ShrinkOSPartitionForRE_GivesTheSizedWinREToolsPartitionTheOSPartitionsEnd(string disk, long wimBytes, long expectedMiB)
        {
            Restore.Fresh(args =>
            {
                using (ShrinkPc((string)args[0], "OS", (long)args[1]))
                {
                    string letter = Shrink(0);

                    JObject os = MachineFixture.Part(0, "OS"), winre = MachineFixture.Part(0, "WINRETOOLS");
                    // args[2] holds a boxed long. It must be unboxed as long before the cast to
                    // ulong, because unboxing straight to ulong throws InvalidCastException.
                    ulong size = (ulong)(long)args[2] * MiB;
                    Assert.Equal(@"D:\", letter);
                    // The OS partition shrinks by exactly the WinRE size.
                    Assert.Equal(MachineFixture.Bytes((string)args[0]) - MachineFixture.Bytes("300M") - size, (ulong)os["size"]);
                    // The WinRE partition starts exactly where the shrunk OS partition now ends.
                    Assert.Equal((ulong)os["offset"] + (ulong)os["size"], (ulong)winre["offset"]);
                    Assert.Equal(size, (ulong)winre["size"]);
                    Assert.Equal(new[] { "NTFS", "D" }, new[] { (string)winre["fileSystem"], (string)winre["driveLetter"] });
                }
            }, disk, wimBytes, expectedMiB);
        }

        /// <summary>
        /// Row one has both an OS partition and a winre.wim, but a null disk. In row four, one byte
        /// under 1 MiB rounds down to zero whole MiB.
        /// </summary>
        [Theory]
        [InlineData("64G", "OS", 420 * MiB, false)]  // no disk chosen
        [InlineData("256G", "Data", -1, true)]  // no OS partition
        [InlineData("64G", "OS", -1, true)]  // no winre.wim
        [InlineData("64G", "OS", MiB - 1, true)]  // winre.wim under 1 MiB
        public void ShrinkOSPartitionForRE_LeavesTheDiskAsItIsWithoutDiskOSPartitionOrWinreWim(string disk, string osLabel, long wimBytes, bool chosen)
        {
            Restore.Fresh(args =>
            {
                using (ShrinkPc((string)args[0], (string)args[1], (long)args[2]))
                {
                    // machine.json holds the simulated machine's state. Comparing its text before
                    // and after shows that nothing was changed.
                    string before = File.ReadAllText("machine.json");

                    // An empty string is returned whenever no partition is created.
                    Assert.Equal("", Shrink((bool)args[3] ? 0 : (int?)null));

                    Assert.Equal(before, File.ReadAllText("machine.json"));
                }
            }, disk, osLabel, wimBytes, chosen);
        }
    }
}
