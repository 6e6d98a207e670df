/*
 * Builds simulated PCs and drives the three restore flows of CloudOSRIWrapper on them. Restore
 * creates disks through MachineFixture, writes the partition schema where the library reads it,
 * chooses disk 0 and lays out download content. Its Run method calls PreCloudOSRI, sets the
 * product key and runs one flow while recording the progress reports. RestoreFlowTests then checks
 * the partitions in machine.json and the files on each volume against everything a flow must do
 * before the WinRE build.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using utilities;
using Xunit;
using Tag = OSRIUtils.CloudOSRIMsgTag;

namespace OSRIUtils.Tests
{
    /// <summary>
    /// What the restore tests put on the simulated PC. Paths are built as the library builds them:
    /// Path.Combine("G:\\", @"osri\drivers") is one folder named "osri\drivers" inside "G:\".
    /// </summary>
    internal static class Restore
    {
        /// <summary>
        /// The plain key. Run hands it to the wrapper as base64 of its UTF-8 bytes, and
        /// AssertRestored expects this plain text in the ProductKey file.
        /// </summary>
        public const string Key = "ABCDE-12345-FGHIJ-67890-KLMNO";
        public const string SosGuid = "{09c405cc-9ec4-11e5-9b46-5ce0c5654d7a}";

        /// <summary>
        /// ESP, MSR and an expanding OS partition. SUPPORT is replaced either with nothing or with
        /// the Support partitions, and default="true" makes this the layout that is used.
        /// </summary>
        private const string Layout = @"<manifest xmlns=""urn:osri:schema""><Object><disklayouts><disklayout default=""true"">
<partition label=""ESP"" size=""300M"" FSType=""FAT32"" /><partition label=""MSR"" size=""16M"" FSType=""RAW"" />
<partition label=""OS"" FSType=""NTFS"" kind=""Expand"" type=""basic"" />SUPPORT</disklayout></disklayouts></Object></manifest>";

        /// <summary>
        /// Fixed-size partitions placed after the OS partition in the DiskPc schema.
        /// </summary>
        private const string Support = @"<partition label=""DELLSUPPORT"" size=""8G"" FSType=""NTFS"" /><partition label=""Image"" size=""20G"" FSType=""NTFS"" />";

        /// <summary>A zip of name/content pairs.</summary>
        public static string Zip(string path, params string[] entries)
        {
            // GetFullPath comes first because GetDirectoryName of a bare file name returns an
            // empty string, which CreateDirectory rejects.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                // entries must come in name/content pairs.
                for (int i = 0; i < entries.Length; i += 2)
                {
                    // Disposing the writer closes the entry stream before the next entry is
                    // created, since ZipArchive in Create mode allows only one open entry at a
                    // time.
                    using (var writer = new StreamWriter(zip.CreateEntry(entries[i]).Open()))
                    {
                        writer.Write(entries[i + 1]);
                    }
                }
            }
            return path;
        }

        public static string Write(string path, string text)
        {
            MachineFixture.Put(path);
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>Image 1 of a Windows: its boot manager, a 2 MiB winre.wim and a marker.</summary>
        public static string Windows(string wim, string marker)
        {
            // Entry names use backslashes inside one segment, matching the path strings the
            // library builds. 2 << 20 characters make a 2 MiB winre.wim, which the USB test
            // expects to produce 2 + 100 MiB of WinRE.
            return Zip(wim, @"1/Windows\Boot\EFI\bootmgfw.efi", "bootmgfw",
                @"1/Windows\System32\Recovery/winre.wim", new string('w', 2 << 20), "1/marker.txt", marker);
        }

        /// <summary>The USB key's boot volume F: and NTFS volume G: with the schema; disk 0 (128 GiB) is chosen.</summary>
        public static MachineFixture UsbPc()
        {
            // Disk 0 has the ESP at S: and the OS at C:. The USB disk has the boot volume F: and
            // the data volume G:.
            MachineFixture pc = new MachineFixture("USB_SOS")
                .Disk("128G SSD NVMe", "ESP esp FAT32 300M S", "OS basic NTFS 100G C")
                .Disk("32G - USB MBR", "SOS - FAT32 2G F", "DATA - NTFS 28G G");
            Schema(Path.Combine(@"G:\", "OSRI", "Config", "partition_schema_manifest.xml"), Layout.Replace("SUPPORT", ""));
            // Choosing disk 0 gives the flows a target disk.
            OSRIDiskDetector.ChooseDisk(0);
            return pc;
        }

        /// <summary>A 256 GiB disk 0 with support (T:) and Image (I:) partitions, the schema on the RAM disk R:.</summary>
        public static MachineFixture DiskPc(string bootMode)
        {
            // R: is the RAM disk. Disk 0 already holds the support partitions at T: and I:, laid
            // out like the schema.
            MachineFixture pc = new MachineFixture(bootMode).Set("ramDisk", "R").Disk("256G SSD NVMe", "ESP esp FAT32 300M S",
                "MSR msr - 16M", "OS basic NTFS 200G C", "DELLSUPPORT recovery NTFS 8G T", "Image recovery NTFS 20G I");
            // Here the folder "Config" and the file name are joined with the platform separator.
            Schema(Path.Combine(@"R:\", "Config" + Path.DirectorySeparatorChar + "partition_schema_manifest.xml"), Layout.Replace("SUPPORT", Support));
            OSRIDiskDetector.ChooseDisk(0);
            return pc;
        }

        /// <summary>The schema where the library looks for it. XDocument.Load takes a "G:\..." path for a
        /// Windows file URI under Mono and reads the file its LocalPath names, so a copy goes there too.</summary>
        public static void Schema(string path, string text)
        {
            Write(path, text);
            // The file URI's LocalPath is the second location the schema is read from.
            Write(new Uri(path).LocalPath, text);
        }

        /// <summary>Drivers, boot files and unattend as a download root holds them, and the audit installer.</summary>
        public static void Download(string root)
        {
            // net.zip has its .inf at the root, video.zip has it in a subfolder, and readme.zip
            // has none. AssertRestored accepts only the net.inf and video.inf store folders, so an
            // archive without an .inf adds nothing.
            Zip(Path.Combine(root, @"osri\drivers", "net.zip"), "net.inf", "[Version]", "net.sys", "sys");
            Zip(Path.Combine(root, @"osri\drivers", "video", "video.zip"), "gpu/video.inf", "[Version]");
            Zip(Path.Combine(root, @"osri\drivers", "readme.zip"), "readme.txt", "no driver");
            Write(Path.Combine(root, @"osri\config", "unattend.xml"), "<unattend xmlns=\"urn:schemas-microsoft-com:unattend\" />");
            // The SOS loader and the Fonts tree under the download root's EFI folder, which
            // AssertRestored then expects on the ESP.
            Write(Path.Combine(root, @"EFI\Boot\", "bootx64.efi"), "sos loader");
            Write(Path.Combine(root, @"EFI\", "Microsoft", "Boot", "Fonts", "font.ttf"), "font");
            // The installer lies beside the application rather than on a simulated volume, so the
            // flow tests delete it in finally.
            Zip(Installer, "AuditInstaller.exe", "MZ");
        }

        public static string Installer => Path.Combine(Utils.ApplicationCurrentFolder, @"osri\AuditInstaller.zip");

        /// <summary>Runs test(args) in a fresh AppDomain; args must be serializable.</summary>
        public static void Fresh(Action<object[]> test, params object[] args)
        {
            // Call is serializable, so its Run delegate can be passed into the fresh AppDomain
            // together with Test and Args.
            MachineFixture.Fresh(new Call { Test = test, Args = args }.Run);
        }

        [Serializable]
        private sealed class Call
        {
            public Action<object[]> Test;
            public object[] Args;

            public void Run()
            {
                Test(Args);
            }
        }

        /// <summary>PreCloudOSRI, then the flow with the key set; the progress seen is added to seen.</summary>
        public static bool Run(Func<CloudOSRIWrapper, CloudOSRIWrapper.ProgressWithDescriptionCallback, bool> flow, List<Tuple<Tag, int>> seen)
        {
            // Records every (tag, value) report in the order it arrives.
            CloudOSRIWrapper.ProgressWithDescriptionCallback callback = (tag, value) => seen.Add(Tuple.Create(tag, value));
            Tag err = Tag.EmptyMessage;
            // PreCloudOSRI has to succeed first; AFlowCalledBeforePreCloudOSRIFails shows that
            // every flow fails without it.
            Assert.True(CloudOSRIWrapper.Instance.PreCloudOSRI(callback, ref err));
            CloudOSRIWrapper.Instance.ProductKeyBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(Key));
            return flow(CloudOSRIWrapper.Instance, callback);
        }
    }

    /// <summary>
    /// The restore flows on a simulated PC, each in a fresh AppDomain (the wrapper and the partition code
    /// keep static state). They stop at the WinRE build, which needs the Windows system folder (LocalCloudOSRI
    /// right after its partition look-up): each test checks all that its flow did before.
    /// </summary>
    public class RestoreFlowTests
    {
        private static Tag s_err;

        /// <summary>What every flow leaves on the OS and ESP volumes before the WinRE build.</summary>
        private static void AssertRestored(string os, string esp, string marker)
        {
            Assert.Equal(marker, File.ReadAllText(Path.Combine(os, "marker.txt")));
            // Each driver ends up in a folder named after its .inf, holding the contents of its
            // archive.
            string store = Path.Combine(os, @"Windows\System32\DriverStore\FileRepository");
            Assert.True(File.Exists(Path.Combine(store, "net.inf", "net.sys")));
            Assert.True(File.Exists(Path.Combine(store, "video.inf", "video.inf")));
            Assert.Equal(new[] { "net.inf", "video.inf" }, Directory.GetDirectories(store).Select(Path.GetFileName).OrderBy(n => n));
            Assert.Equal(Restore.Key, File.ReadAllText(Path.Combine(os, @"Windows\System32\config\ProductKey")));
            // The main BCD refers to the OS partition by its root with the trailing backslash
            // trimmed, for example "partition=C:".
            Assert.Contains("partition=" + os.TrimEnd('\\'), File.ReadAllText(Path.Combine(esp, @"EFI\Microsoft\Boot\BCD")));
            string sos = File.ReadAllText(Path.Combine(esp, "EFI\\Torritix\\SOS\\BCD"));
            Assert.Contains(Restore.SosGuid, sos);
            Assert.Contains("en-US", sos);
            Assert.Equal("sos loader", File.ReadAllText(Path.Combine(esp, "EFI\\Torritix\\SOS\\", "bootx64.efi")));
            Assert.Equal("bootmgfw", File.ReadAllText(Path.Combine(esp, "EFI\\Torritix\\SOS\\bootmgfw.efi")));
            // The font from the source EFI tree is merged into the ESP.
            Assert.Equal("font", File.ReadAllText(Path.Combine(esp, "EFI\\", "Microsoft", "Boot", "Fonts", "font.ttf")));
            Assert.True(File.Exists(Path.Combine(os, @"Windows\panther", "unattend.xml")));
            Assert.True(File.Exists(Path.Combine(os, @"torritix\audit\AuditInstaller", "AuditInstaller.exe")));
        }

        /// <summary>The WINRETOOLS partition of that size right after the OS partition, with a letter.</summary>
        private static void AssertWinRE(ulong size)
        {
            JObject os = MachineFixture.Part(0, "OS"), winre = MachineFixture.Part(0, "WINRETOOLS");
            Assert.Equal((ulong)os["offset"] + (ulong)os["size"], (ulong)winre["offset"]);
            Assert.Equal(size, (ulong)winre["size"]);
            Assert.Equal("NTFS", (string)winre["fileSystem"]);
            Assert.NotEqual("", (string)winre["driveLetter"]);
        }

        private static string Root(string label)
        {
            // Reads the drive letter from machine.json and turns it into a root such as "C:\".
            return MachineFixture.Part(0, label)["driveLetter"] + ":\\";
        }

        private static IEnumerable<Tag> Tags(List<Tuple<Tag, int>> seen)
        {
            // Distinct keeps the order of first appearance, so the comparisons also check the
            // order in which the phases started.
            return seen.Select(s => s.Item1).Distinct().ToArray();
        }

        [Fact]
        public void CloudOSRI_FromTheUsbKey_RestoresUpToTheWinREBuild()
        {
            MachineFixture.Fresh(() =>
            {
                using (Restore.UsbPc())
                {
                    Restore.Download(@"G:\");
                    Restore.Windows(Path.Combine(@"G:\", "osri", "os", "install.wim"), "usb image");
                    // SetupSOSBCD takes the SOS loader and fonts from the USB boot volume F:.
                    Restore.Write(Path.Combine(@"F:\", @"EFI\Boot\", "bootx64.efi"), "sos loader");
                    Restore.Write(Path.Combine(@"F:\", @"EFI\", "Microsoft", "Boot", "Fonts", "font.ttf"), "font");
                    // Firmware on the ESP before the restore. It survives repartitioning, as
                    // checked below.
                    Restore.Write(Path.Combine(@"S:\", @"EFI\Torritix\Bios", "bios.rcv"), "firmware");
                    // A file on the old OS volume. Its absence afterwards shows the OS partition
                    // was reformatted.
                    Restore.Write(Path.Combine(@"C:\", "old.txt"), "old");
                    var seen = new List<Tuple<Tag, int>>();
                    try
                    {
                        // The flow returns false at the WinRE build, the step these tests stop at.
                        Assert.False(Restore.Run((w, cb) => w.CloudOSRI(cb, ref s_err), seen));
                    }
                    finally
                    {
                        File.Delete(Restore.Installer);
                    }

                    // The MSR partition has an empty label, and WINRETOOLS is added after OS.
                    Assert.Equal(new[] { "ESP", "", "OS", "WINRETOOLS" }, MachineFixture.Read()["disks"][0]["partitions"].Select(p => (string)p["label"]));
                    string os = Root("OS"), esp = Root("ESP");
                    Assert.False(File.Exists(Path.Combine(os, "old.txt")));
                    AssertRestored(os, esp, "usb image");
                    Assert.Equal("firmware", File.ReadAllText(Path.Combine(esp, @"EFI\Torritix\Bios", "bios.rcv")));
                    // The 2 MiB winre.wim gives 2 whole MiB, plus 100 for being under 500 MiB,
                    // which is 102 MiB.
                    AssertWinRE((2 + 100) << 20);
                    Assert.Equal(new[] { Tag.FormatDisk, Tag.ApplyImage, Tag.InjectDrivers }, Tags(seen));
                    // Every phase's last report is 100, so each phase finished.
                    Assert.All(Tags(seen), t => Assert.Equal(100, seen.Last(s => s.Item1 == t).Item2));
                }
            });
        }

        [Fact]
        public void CloudOSRIForBiosConnect_FromTheDownloadPlace_RestoresUpToTheWinREBuild()
        {
            MachineFixture.Fresh(() =>
            {
                using (Restore.DiskPc("CLOUD_SOS"))
                {
                    Restore.Download(@"I:\");
                    string wim = Restore.Windows(Path.Combine(@"I:\", "osri", "os", "install.wim"), "downloaded image");
                    // The support file survives, showing the support partition is not reformatted.
                    Restore.Write(Path.Combine(@"T:\", "support.txt"), "kept");
                    var seen = new List<Tuple<Tag, int>>();
                    try
                    {
                        Assert.False(Restore.Run((w, cb) =>
                        {
                            w.SetOSImagePath(Tuple.Create(wim, 1));
                            return w.CloudOSRIForBiosConnect(cb, ref s_err);
                        }, seen));
                    }
                    finally
                    {
                        File.Delete(Restore.Installer);
                    }

                    Assert.Equal("kept", File.ReadAllText(Path.Combine(Root("DELLSUPPORT"), "support.txt")));
                    AssertRestored(Root("OS"), Root("ESP"), "downloaded image");
                    // 256 GiB is above 128 GiB, so WinRE gets the fixed 990 MiB.
                    AssertWinRE(990 << 20);
                    Assert.Equal(new[] { Tag.FormatDisk, Tag.ApplyImage, Tag.InjectDrivers }, Tags(seen));
                }
            });
        }

        [Fact]
        public void LocalCloudOSRI_RecreatesTheOSPartitionAndStopsAfterItsPartitionLookUp()
        {
            MachineFixture.Fresh(() =>
            {
                using (Restore.DiskPc("WINRE_SOS"))
                {
                    Restore.Windows(Path.Combine(@"I:\", "osri", "os", "install.wim"), "local image");
                    Restore.Write(Path.Combine(@"C:\", "old.txt"), "old");
                    CloudOSRIWrapper.Instance.IsInplaceBackup = false;

                    // The ArgumentException is raised right after the partition look-up, where
                    // this flow stops.
                    Assert.Throws<ArgumentException>(() => Restore.Run((w, cb) => w.LocalCloudOSRI(cb, ref s_err), new List<Tuple<Tag, int>>()));

                    // The same partitions remain and no WINRETOOLS partition is added. The OS
                    // volume is emptied, while install.wim on I: is kept.
                    Assert.Equal(new[] { "ESP", "", "OS", "DELLSUPPORT", "Image" }, MachineFixture.Read()["disks"][0]["partitions"].Select(p => (string)p["label"]));
                    Assert.Empty(Directory.GetFileSystemEntries(Root("OS")));
                    Assert.True(File.Exists(Path.Combine(@"I:\", "osri", "os", "install.wim")));
                }
            });
        }

        [Theory]
        [InlineData("CloudOSRI")]
        [InlineData("CloudOSRIForBiosConnect")]
        [InlineData("LocalCloudOSRI")]
        public void AFlowCalledBeforePreCloudOSRIFails(string flow)
        {
            Restore.Fresh(args =>
            {
                using (new MachineFixture("USB_SOS"))
                {
                    Tag err = Tag.EmptyMessage;
                    CloudOSRIWrapper w = CloudOSRIWrapper.Instance;
                    string name = (string)args[0];
                    // Each flow is called with a null callback, and without PreCloudOSRI having
                    // run first.
                    Assert.False(name == "CloudOSRI" ? w.CloudOSRI(null, ref err)
                        : name == "LocalCloudOSRI" ? w.LocalCloudOSRI(null, ref err) : w.CloudOSRIForBiosConnect(null, ref err));
                    Assert.Equal(Tag.PreImageRestoreFailed, err);
                }
            }, flow);
        }

        [Fact]
        public void PostRestoreFiles_DownloadTheSystemImageAndSaveTheSessionWithTheBackupHistory()
        {
            MachineFixture.Fresh(() =>
            {
                using (MachineFixture pc = Restore.DiskPc("WINRE_SOS"))
                {
                    // LocalCloudOSRI runs first so the OS partition exists again, empty, before
                    // the post-restore files are written.
                    Assert.Throws<ArgumentException>(() => Restore.Run((w, cb) => w.LocalCloudOSRI(cb, ref s_err), new List<Tuple<Tag, int>>()));
                    string os = Root("OS");
                    // The picture is passed as a file URI, so the download reads it from the
                    // fixture folder.
                    string picture = Restore.Write(Path.Combine(pc.Folder, "picture.png"), "png");
                    // Of the two logs, only the one ending in -backup.xml is expected to be copied
                    // with the session.
                    Restore.Write(Path.Combine("logs", "20240101-backup.xml"), "history");
                    Restore.Write(Path.Combine("logs", "backup.xml"), "other");
                    var sessions = Singleton<SOSCore.AppSessionManager>.Instance;
                    string session = sessions.CurrentSessionFileFullPath;

                    CloudOSRIWrapper.Instance.DownloadSystemImage(new Uri(picture).AbsoluteUri);
                    CloudOSRIWrapper.Instance.SaveAppSessionFile();

                    string image = Path.Combine(os, "ProgramData\\Torritix\\SARemediation", "POSTOSRI\\", "system_image.png");
                    Assert.Equal("png", File.ReadAllText(image));
                    string post = Path.Combine(os, "ProgramData\\Torritix\\SARemediation\\POSTOSRI\\");
                    Assert.True(File.Exists(Path.Combine(post, SOSCore.AppSessionManager.SESSION_FILE_NAME)));
                    Assert.Equal("history", File.ReadAllText(Path.Combine(post, "20240101-backup.xml")));
                    Assert.False(File.Exists(Path.Combine(post, "backup.xml")));
                    // Saving the session leaves the current session path unchanged.
                    Assert.Equal(session, sessions.CurrentSessionFileFullPath);
                }
            });
        }
    }
}
