/*
 * Tests OSRISysInfo's platform-ID matching, its registration of extra supported platforms and its
 * XML save, using the Dir temp folder inherited from TempFolderTestBase.
 */
using System;
using System.IO;
using System.Xml.Linq;
using Xunit;

namespace OSRIUtils.Tests
{
    public class SysInfoTests : TempFolderTestBase
    {
        /// <summary>
        /// Per these rows, an ID matches whatever its case and with or without a 0x prefix or an h
        /// suffix. In BiosID, IDs split on "_" but not on ",", so "07A1,07A2" matches neither ID.
        /// The added list splits on commas, spaces and tabs. Blank fields match nothing, and a
        /// BiosID match also counts as supported.
        /// </summary>
        [Theory]
        [InlineData("0x07A1h_0X07A2H", null, "07a2", true, true)]
        [InlineData("07A1,07A2", null, "0x07A2h", false, false)]
        [InlineData("07A1", "0A00, 0x0B00h\t0C00", "0b00", false, true)]
        [InlineData(" ", " ", "07A1", false, false)]
        public void MatchesPlatformIdsWrittenInAnyForm(string biosId, string added, string platform, bool same, bool supported)
        {
            var info = new OSRISysInfo { BiosID = biosId, AdditionalSupportedPlatforms = added };

            Assert.Equal(same, info.IsSameTo(platform));
            Assert.Equal(supported, info.Support(platform));
        }

        [Fact]
        public void RegisteringAddsEachPlatformOnce()
        {
            var info = new OSRISysInfo { BiosID = "07A1" };

            // The second call is the same ID in another form and is skipped. The third is the
            // BiosID itself and is skipped too.
            info.RegisterSupportForPlatform("0B00");
            info.RegisterSupportForPlatform("0x0B00h");
            info.RegisterSupportForPlatform("07a1");
            info.RegisterSupportForPlatform("0C00");

            // Kept IDs stay in the form first given, joined by commas with no spaces.
            Assert.Equal("0B00,0C00", info.AdditionalSupportedPlatforms);
            // A blank ID is rejected with an exception rather than ignored.
            Assert.Throws<ArgumentException>(() => info.RegisterSupportForPlatform(" "));
        }

        [Fact]
        public void SaveToFileWritesSystemInfoXml()
        {
            string file = Path.Combine(Dir, "systeminfo.xml");
            var info = new OSRISysInfo { BiosID = "07A1", ServiceTag = "ABC1234", AdditionalSupportedPlatforms = "0B00" };

            // Failure is reported through the bool result, so the test asserts it before reading
            // the file back.
            Assert.True(info.SaveToFile(file));

            XElement root = XDocument.Load(file).Root;
            Assert.Equal("systeminfo", root.Name.LocalName);
            Assert.Equal("ABC1234", (string)root.Element("ServiceTag"));
            Assert.Equal("0B00", (string)root.Element("AdditionalSupportedPlatforms"));
        }

        [Theory]
        [InlineData("")]
        [InlineData("missing/systeminfo.xml")]
        public void SaveToFileFailsOnABadPath(string name)
        {
            // The empty name is passed unchanged because Path.Combine(Dir, "") would give the
            // existing folder. The other name points into a subfolder that is never created.
            Assert.False(new OSRISysInfo { BiosID = "07A1" }.SaveToFile(name == "" ? name : Path.Combine(Dir, name)));
        }
    }
}
