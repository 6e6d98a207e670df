/*
 * Tests how OSRILocalManifestHelper stores and reads manifests in a temporary folder. Dump writes
 * manifest data to the file that GetCurrentWorkManifestFile names for a work folder.
 * ParseFileToManifestData reads that file back as data, and ParseDataToFileList flattens it into a
 * list of file names. A missing or malformed file gives null data and an empty list, while a
 * missing work folder gives an empty, non-null manifest.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace OSRIUtils.Tests
{
    public class LocalManifestTests : TempFolderTestBase
    {
        /// <summary>
        /// One entry per list, each with a distinct name, so the order of the flattened list shows
        /// which list each name came from.
        /// </summary>
        private static OSRILocalManifestData Manifest(string os, string driver, string app)
        {
            return new OSRILocalManifestData
            {
                LocalOSList = new List<OSSets> { new OSSets { OS = os, Title = "Windows", Sha256 = "AB12", Size = "1024" } },
                LocalDriverList = new List<Drivers> { new Drivers { Driver = driver } },
                LocalAppList = new List<Apps> { new Apps { APP = app } },
            };
        }

        [Fact]
        public void DumpedManifestListsAppsThenDriversThenOS()
        {
            var helper = new OSRILocalManifestHelper();
            string file = helper.GetCurrentWorkManifestFile(Dir);

            Assert.True(helper.Dump(file, Manifest("old.wim", "old.zip", "old.exe")));
            // Only the second manifest's names come back, so Dump replaces the file rather than
            // appending to it.
            Assert.True(helper.Dump(file, Manifest("os.wim", "drivers.zip", "app.exe")));

            // The flattened order is apps, then drivers, then the OS.
            Assert.Equal(new[] { "app.exe", "drivers.zip", "os.wim" }, helper.ParseDataToFileList(Dir));
            OSSets os = helper.ParseFileToManifestData(file).LocalOSList.Single();
            Assert.Equal(new[] { "Windows", "AB12", "1024" }, new[] { os.Title, os.Sha256, os.Size });
        }

        [Theory]
        [InlineData(null)]
        [InlineData("<system><ossets>")]
        public void MissingOrUnreadableManifestGivesNull(string content)
        {
            var helper = new OSRILocalManifestHelper();
            if (content != null)
            {
                string file = helper.GetCurrentWorkManifestFile(Dir);
                // The work folder may not exist yet, so it is created before the broken manifest
                // is written.
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(file, content);
            }

            // The unclosed XML fails to parse, and it gives the same null result as having no file
            // at all.
            Assert.Null(helper.GetLocalManifestData(Dir));
            Assert.Empty(helper.ParseDataToFileList(Dir));
        }

        [Fact]
        public void MissingWorkFolderGivesAnEmptyManifest()
        {
            var helper = new OSRILocalManifestHelper();

            // An absent folder gives a non-null empty manifest, unlike the unreadable-file case
            // above.
            Assert.NotNull(helper.GetLocalManifestData(Path.Combine(Dir, "none")));
            // A whitespace-only path cannot be written, and Dump reports false for it.
            Assert.False(helper.Dump(" ", Manifest("os.wim", "drivers.zip", "app.exe")));
        }
    }
}
