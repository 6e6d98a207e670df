/*
 * Tests PartitionManifestParser against a signed partition schema, and the size lookup of
 * PartitionCalculatingSettingReader. WriteSchema signs the template with a newly generated RSA
 * key, embeds the public key, and saves the file. Parse then reads it into
 * DisklayoutsData.DisklayoutList, optionally filtered by condition and mode. Partitions without a
 * GUID attribute get one looked up from their label.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;
using Xunit;

namespace OSRIUtils.Tests
{
    public class PartitionManifestTests : TempFolderTestBase
    {
        /// <summary>
        /// Two layouts share the condition WIN10S and differ only in mode, while the third has APJ.
        /// DEFAULT is replaced per test, so both valid and invalid default values can be parsed.
        /// </summary>
        private const string Schema = @"<manifest xmlns=""urn:osri:schema""><Object><disklayouts>
  <disklayout condition=""WIN10S"" mode=""Normal"" default=""DEFAULT"">
    <partition Index=""1"" label=""ESP"" size=""500M"" FSType=""FAT32"" kind=""Calculate"" />
    <partition Index=""2"" label=""OS"" GUID=""11111111-2222-3333-4444-555555555555"" kind=""Expand"" />
    <partition Index=""3"" label=""esp"" />
  </disklayout>
  <disklayout condition=""APJ"" mode=""Normal""><partition label=""MSR"" /></disklayout>
  <disklayout condition=""WIN10S"" mode=""IRST""><partition label=""Image"" /></disklayout>
</disklayouts></Object></manifest>";

        // Signed as a release build checks it: an enveloped signature carrying its key.
        private string WriteSchema(string defaultValue = "true")
        {
            // PreserveWhitespace keeps the text exactly as it was signed, so the saved file still
            // verifies.
            var doc = new XmlDocument { PreserveWhitespace = true };
            doc.LoadXml(Schema.Replace("DEFAULT", defaultValue));
            using (RSA rsa = RSA.Create())
            {
                var signed = new SignedXml(doc) { SigningKey = rsa };
                // An empty reference URI signs the whole document. The enveloped transform leaves
                // the Signature element itself out of the digest.
                var reference = new Reference("");
                reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
                signed.AddReference(reference);
                // The RSA public key goes into KeyInfo, so the file can be verified with the key
                // it carries.
                signed.KeyInfo.AddClause(new RSAKeyValue(rsa));
                signed.ComputeSignature();
                // The signature is appended as a child of the root element, which is the enveloped
                // form the transform expects.
                doc.DocumentElement.AppendChild(doc.ImportNode(signed.GetXml(), true));
            }
            string file = Path.Combine(Dir, "partition_schema_manifest.xml");
            doc.Save(file);
            return file;
        }

        [Fact]
        public void ParsesLayoutsWithDefaultAndGuidsFromLabels()
        {
            var parser = new PartitionManifestParser();

            Assert.True(parser.Parse(WriteSchema()));

            var layouts = parser.DisklayoutsData.DisklayoutList;
            // Only the first layout carries default="true". The others have no default attribute
            // and read as false.
            Assert.Equal(new[] { true, false, false }, layouts.Select(l => l.IsDefault));
            var first = layouts[0].PartionList;
            Assert.Equal(new[] { "500M", "FAT32", "Calculate" }, new[] { first[0].Size, first[0].FSType, first[0].Kind });
            // The ESP partition has no GUID attribute, so its value comes from its label.
            Assert.Equal("C12A7328-F81F-11D2-BA4B-00A0C93EC93B", first[0].GUID);
            Assert.Equal("11111111-2222-3333-4444-555555555555", first[1].GUID);
            // The lowercase label "esp" gets no GUID, so the label lookup for GUIDs is
            // case-sensitive.
            Assert.Null(first[2].GUID);
            Assert.Equal("E3C9E316-0B5C-4DB8-817D-F92DF00215AE", layouts[1].PartionList[0].GUID);
            Assert.Equal("DE94BBA4-06D1-4D40-A16A-BFD50179D6AC", layouts[2].PartionList[0].GUID);
        }

        /// <summary>
        /// A None axis applies no filter. WIN10S alone keeps both WIN10S layouts, Normal alone
        /// keeps the WIN10S Normal and APJ layouts, and both together leave only the IRST layout.
        /// </summary>
        [Theory]
        [InlineData(SchemaCondition.WIN10S, SchemaMode.None, "ESP Image")]
        [InlineData(SchemaCondition.None, SchemaMode.Normal, "ESP MSR")]
        [InlineData(SchemaCondition.WIN10S, SchemaMode.IRST, "Image")]
        public void FiltersLayoutsByConditionAndMode(SchemaCondition condition, SchemaMode mode, string firstLabels)
        {
            var parser = new PartitionManifestParser();

            Assert.True(parser.Parse(WriteSchema(), condition, mode));

            Assert.Equal(firstLabels, string.Join(" ", parser.DisklayoutsData.DisklayoutList.Select(l => l.PartionList[0].Label)));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void MissingFileOrBadDefaultFails(bool exists)
        {
            // "yes" is not a boolean, so Parse fails even on a correctly signed file. The other
            // row names a file that does not exist.
            string file = exists ? WriteSchema("yes") : Path.Combine(Dir, "none.xml");

            Assert.False(new PartitionManifestParser().Parse(file));
        }

        /// <summary>
        /// 0x1F400000 is 524288000, which is 500 × 2^20. A miss returns false and sets found to 0,
        /// which is the case for both the empty label and "OS".
        /// </summary>
        [Theory]
        [InlineData("esp", 0x1F400000L)]
        [InlineData("", 0L)]
        [InlineData("OS", 0L)]
        public void MatchesDefaultSizeByLabelIgnoringCase(string label, long size)
        {
            Assert.Equal(size != 0, new PartitionCalculatingSettingReader().MatchPartitionSize(label, out long found));
            Assert.Equal(size, found);
        }
    }
}
