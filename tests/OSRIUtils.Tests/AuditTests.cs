/*
 * Checks the audit-mode setup in AuditUtils and OSRIAppInstallationWrapper on a simulated machine.
 * The tests cover three jobs: SetupAuditMode extracting three archives from the application folder
 * and copying the unattend file, PrepareLaguageOOBE rewriting the oobeSystem locales, and the
 * helpers that unpack app zips, rekey MSI titles and read provxml files. Together the setup tests
 * fix when each step may run: without a source unattend nothing is written at all, and a missing
 * installer archive keeps the unattend from being placed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using utilities;
using Xunit;

namespace OSRIUtils.Tests
{
    /// <summary>
    /// Audit mode. Each test runs in a fresh temp folder made the current directory, where "E:\"
    /// is the OS partition and "F:\" the download drive; archives put into the application folder
    /// are removed afterwards.
    /// </summary>
    public class AuditTests : IDisposable
    {
        /// <summary>
        /// These are the three archives that AppArchive writes into the application folder, and
        /// Dispose deletes the same three paths, so a new archive name must be added in both
        /// places.
        /// </summary>
        private const string ControlZip = @"osri\audit_control.zip";
        private const string AfterImageZip = @"osri\afterimage.zip";
        private const string InstallerZip = @"osri\AuditInstaller.zip";
        private const string OS = "E:\\";
        private const string Download = "F:\\";
        /// <summary>
        /// This is the default namespace of unattend files, and every element lookup below is
        /// qualified with it, since an unqualified XName matches no element in that namespace.
        /// </summary>
        private static readonly XNamespace U = "urn:schemas-microsoft-com:unattend";

        /// <summary>
        /// xUnit creates a new class instance for every test, so each test starts with its own
        /// fixture and temp folder.
        /// </summary>
        private readonly MachineFixture m_pc = new MachineFixture();

        public void Dispose()
        {
            // The archives sit in the shared application folder rather than in the fixture folder,
            // so they would outlive the test and feed the next one unless deleted here.
            foreach (string zip in new[] { ControlZip, AfterImageZip, InstallerZip })
            {
                File.Delete(Path.Combine(Utils.ApplicationCurrentFolder, zip));
            }
            m_pc.Dispose();
        }

        /// <summary>
        /// Writes a one-entry zip whose content is the entry's own name, which is why the first
        /// test reads each extracted file back as its name.
        /// </summary>
        private static void AppArchive(string name, string entry)
        {
            Restore.Zip(Path.Combine(Utils.ApplicationCurrentFolder, name), entry, entry);
        }

        /// <summary>
        /// SetupAuditMode is expected to read the unattend from the download drive's osri\config
        /// folder and to copy it to the OS volume's Windows\panther folder.
        /// </summary>
        private static string SourceUnattend => Path.Combine(Download, @"osri\config", "unattend.xml");
        private static string PlacedUnattend => Path.Combine(OS, @"Windows\panther", "unattend.xml");
        private static string InstallerFolder => Path.Combine(OS, @"torritix\audit\AuditInstaller");

        private static void WriteSourceUnattend()
        {
            Restore.Write(SourceUnattend, "<unattend xmlns=\"urn:schemas-microsoft-com:unattend\" />");
        }

        [Fact]
        public void SetupAuditMode_ExtractsTheArchivesAndPlacesUnattend()
        {
            AppArchive(ControlZip, "LaunchAudit.exe");
            AppArchive(AfterImageZip, "AfterImage.exe");
            AppArchive(InstallerZip, "AuditInstaller.exe");
            WriteSourceUnattend();

            // False: the run stops at PrepareAuditInstallation, which needs the Windows system folder.
            Assert.False(AuditUtils.SetupAuditMode(OS, Download, "fr-FR"));

            // Each archive lands in its own folder on the OS volume: audit_control under
            // Windows\panther, AfterImage under torritix\apps\afterimage, and the installer under
            // torritix\audit\AuditInstaller.
            Assert.Equal("LaunchAudit.exe", File.ReadAllText(Path.Combine(OS, @"Windows\panther\audit_control", "LaunchAudit.exe")));
            Assert.Equal("AfterImage.exe", File.ReadAllText(Path.Combine(OS, @"torritix\apps", "afterimage", "AfterImage.exe")));
            Assert.Equal("AuditInstaller.exe", File.ReadAllText(Path.Combine(InstallerFolder, "AuditInstaller.exe")));
            // Although fr-FR was passed, the placed file still equals the source, so no locale has
            // been written into it by the time the run stops.
            Assert.Equal(File.ReadAllText(SourceUnattend), File.ReadAllText(PlacedUnattend));
        }

        [Fact]
        public void SetupAuditMode_WithoutSourceUnattend_TouchesNothing()
        {
            AppArchive(ControlZip, "LaunchAudit.exe");
            AppArchive(AfterImageZip, "AfterImage.exe");
            AppArchive(InstallerZip, "AuditInstaller.exe");
            // This makes GetFileSystemEntries below find an empty folder instead of throwing
            // DirectoryNotFoundException.
            Directory.CreateDirectory(OS);

            // With no source unattend the call fails before any archive is extracted, and the OS
            // volume stays empty although all three archives are present.
            Assert.False(AuditUtils.SetupAuditMode(OS, Download));

            Assert.Empty(Directory.GetFileSystemEntries(OS));
        }

        [Fact]
        public void SetupAuditMode_WithoutInstallerArchive_PlacesNoUnattend()
        {
            AppArchive(ControlZip, "LaunchAudit.exe");
            AppArchive(AfterImageZip, "AfterImage.exe");
            WriteSourceUnattend();

            Assert.False(AuditUtils.SetupAuditMode(OS, Download));

            Assert.False(File.Exists(PlacedUnattend));
            Assert.False(Directory.Exists(InstallerFolder));
        }

        [Fact]
        public void SetupAuditMode_WithOnlyInstallerArchive_StillPlacesUnattend()
        {
            AppArchive(InstallerZip, "AuditInstaller.exe");
            WriteSourceUnattend();

            // The result is not asserted here. The point is that a missing control archive stops
            // neither the installer extraction nor the unattend copy.
            AuditUtils.SetupAuditMode(OS, Download);

            Assert.True(File.Exists(Path.Combine(InstallerFolder, "AuditInstaller.exe")));
            Assert.True(File.Exists(PlacedUnattend));
            Assert.False(Directory.Exists(Path.Combine(OS, @"Windows\panther\audit_control")));
        }

        /// <summary>
        /// Single throws when the oobeSystem pass has no International-Core component or has more
        /// than one, so an absent or duplicated component fails the calling test.
        /// </summary>
        private static XElement InternationalCore(string unattendFile)
        {
            return XDocument.Parse(File.ReadAllText(unattendFile)).Descendants(U + "settings")
                .Where(s => (string)s.Attribute("pass") == "oobeSystem").Elements(U + "component")
                .Single(c => (string)c.Attribute("name") == "Microsoft-Windows-International-Core");
        }

        /// <summary>
        /// InputLocale is not among these names because the replace test expects it to keep its old
        /// value.
        /// </summary>
        private static void AssertLanguage(XElement component, string language)
        {
            foreach (string name in new[] { "SystemLocale", "UILanguage", "UserLocale" })
            {
                Assert.Equal(language, (string)component.Elements(U + name).Single());
            }
        }

        [Fact]
        public void PrepareLaguageOOBE_ReplacesTheLocalesAndKeepsTheRest()
        {
            // Where SetupAuditMode places it, on the OS volume E:\ (a path XDocument.Load(path) reads elsewhere).
            m_pc.Disk("256G SSD NVMe", "OS basic NTFS 100G E");
            string file = MachineFixture.Put(PlacedUnattend);
            // The document has a component in another pass, a sibling component in oobeSystem, an
            // InputLocale and an old UILanguage. This lets the asserts tell a targeted edit apart
            // from a rewrite of the whole file.
            new XDocument(new XElement(U + "unattend",
                new XElement(U + "settings", new XAttribute("pass", "auditUser"),
                    new XElement(U + "component", new XAttribute("name", "Microsoft-Windows-Deployment"))),
                new XElement(U + "settings", new XAttribute("pass", "oobeSystem"),
                    new XElement(U + "component", new XAttribute("name", "Microsoft-Windows-Shell-Setup")),
                    new XElement(U + "component", new XAttribute("name", "Microsoft-Windows-International-Core"),
                        new XElement(U + "InputLocale", "en-US"),
                        new XElement(U + "UILanguage", "en-US"))))).Save(file);

            Assert.True(new OSRIAppInstallationWrapper().PrepareLaguageOOBE("fr-FR", file));

            XElement component = InternationalCore(file);
            AssertLanguage(component, "fr-FR");
            // InputLocale keeps en-US and the component count stays at three, so only the locale
            // elements change: no component is added, dropped or duplicated.
            Assert.Equal("en-US", (string)component.Element(U + "InputLocale"));
            Assert.Equal(3, component.Document.Descendants(U + "component").Count());
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void PrepareLaguageOOBE_CreatesAMissingFileOrComponent(bool fileExists)
        {
            // When fileExists is false the file is absent and must be created. When it is true the
            // file holds only a specialize pass, so the oobeSystem settings and the component must
            // be added to it.
            string file = Path.Combine(m_pc.Folder, "unattend.xml");
            if (fileExists)
            {
                File.WriteAllText(file, "<unattend xmlns=\"urn:schemas-microsoft-com:unattend\"><settings pass=\"specialize\" /></unattend>");
            }

            Assert.True(new OSRIAppInstallationWrapper().PrepareLaguageOOBE("de-DE", file));

            AssertLanguage(InternationalCore(file), "de-DE");
        }

        [Fact]
        public void PrepareLaguageOOBE_EmptyLanguage_ChangesNothing()
        {
            string file = Path.Combine(m_pc.Folder, "unattend.xml");
            const string text = "<unattend xmlns=\"urn:schemas-microsoft-com:unattend\" />";
            File.WriteAllText(file, text);

            // An empty language still reports success, and the file keeps its exact text, so it is
            // not even rewritten with the same content.
            Assert.True(new OSRIAppInstallationWrapper().PrepareLaguageOOBE("", file));

            Assert.Equal(text, File.ReadAllText(file));
        }

        [Fact]
        public void ExtractAllFromZip_MovesProvxmlPackagesAndSkipsBadZips()
        {
            // store.zip holds a provxml beside its package, tool.zip holds only an MSI, and
            // bad.zip is not a zip at all.
            string sa = Path.Combine(m_pc.Folder, "sa"), appx = Path.Combine(m_pc.Folder, "appx");
            Restore.Zip(Path.Combine(sa, "store.zip"), "pkg/store.provxml", "pkg/store.provxml", "pkg/store.appx", "pkg/store.appx");
            Restore.Zip(Path.Combine(sa, "tool.zip"), "tool.msi", "tool.msi");
            File.WriteAllText(Path.Combine(sa, "bad.zip"), "not a zip");

            Assert.True(AuditUtils.ExtractAllFromZip(sa, appx));

            // A zip with a provxml is unpacked under the appx folder, into a folder named after
            // the zip, and leaves nothing in the source folder. A zip without one is unpacked
            // beside itself, and the bad zip leaves no folder, yet the call still returns true.
            Assert.True(File.Exists(Path.Combine(appx, "store", "pkg", "store.appx")));
            Assert.False(Directory.Exists(Path.Combine(sa, "store")));
            Assert.True(File.Exists(Path.Combine(sa, "tool", "tool.msi")));
            Assert.False(Directory.Exists(Path.Combine(appx, "tool")));
            Assert.False(Directory.Exists(Path.Combine(sa, "bad")));
            // A source folder that does not exist gives false.
            Assert.False(AuditUtils.ExtractAllFromZip(Path.Combine(m_pc.Folder, "none"), appx));
        }

        [Fact]
        public void UpdateDescriptionOfMSI_RekeysAKnownFolderToItsMsi()
        {
            // The dictionary is static, shared by every test and changed in place by the call, so
            // its pairs are copied here and restored in the finally block whatever the asserts do.
            Dictionary<string, string> titles = AuditInstallerConsts.APPS_INSTALLER_Description_Dicts;
            var saved = titles.ToList();
            try
            {
                string sa = Path.Combine(m_pc.Folder, "sa");
                foreach (string file in new[] { "helpertool/bin/Recovery-2.1.msi", "Other/other.msi", "AfterImage/readme.txt" })
                {
                    Restore.Write(Path.Combine(sa, file), "");
                }

                Assert.True(AuditUtils.UpdateDescriptionOfMSI(sa));

                // HelperTool is removed and its title is stored under Recovery-2.1, the MSI's name
                // without extension. The MSI is found in the bin subfolder even though the folder
                // name is written in lower case.
                Assert.Equal("SupportAssist Recovery Assistant", titles["Recovery-2.1"]);
                Assert.False(titles.ContainsKey("HelperTool"));
                // A folder the dictionary does not know adds no key, and a known folder that holds
                // no MSI keeps its key.
                Assert.False(titles.ContainsKey("other"));
                Assert.True(titles.ContainsKey("AfterImage"));
                Assert.False(AuditUtils.UpdateDescriptionOfMSI(Path.Combine(m_pc.Folder, "none")));
            }
            finally
            {
                titles.Clear();
                saved.ForEach(t => titles.Add(t.Key, t.Value));
            }
        }

        [Fact]
        public void DeserializeProvxmlFile_ReadsParmsAndSkipsUnreadableFiles()
        {
            string good = Path.Combine(m_pc.Folder, "app.provxml"), bad = Path.Combine(m_pc.Folder, "bad.provxml");
            File.WriteAllText(good, "<wap-provisioningdoc><characteristic type=\"AppInstall\"><characteristic type=\"AppXPackage\">"
                + "<parm name=\"ProductID\" value=\"9ABC\" /><parm name=\"AppXPath\" value=\"app.appx\" />"
                + "</characteristic></characteristic></wap-provisioningdoc>");
            // The root element is never closed, so this file cannot be parsed.
            File.WriteAllText(bad, "<wap-provisioningdoc>");

            // The unreadable file comes first, which shows that it is skipped rather than ending
            // the loop.
            var docs = AuditUtils.DeserializeProvxmlFile(new[] { new FileInfo(bad), new FileInfo(good) });

            Wapprovisioningdoc doc = Assert.Single(docs);
            Assert.Equal(good, doc.ProvxmlFullName);
            // Only the good file yields a document, which records the full path it came from and
            // the parms of the nested AppXPackage characteristic in document order.
            Assert.Equal(new[] { "ProductID=9ABC", "AppXPath=app.appx" },
                doc.Characteristic.SubCharacteristic.Parm.Select(p => p.Name + "=" + p.Value));
            // An empty file list gives null, not an empty collection.
            Assert.Null(AuditUtils.DeserializeProvxmlFile(new FileInfo[0]));
        }
    }
}
