/*
 * Tests OSRIWifiUtil reading a JSON file whose Data field holds an encrypted WLAN profile,
 * decrypting it with a key derived from a service tag and parsing the XML into its WLANProfile
 * type. Encrypt builds inputs in the layout the decryption expects, and WriteFile places them in
 * the temp folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace OSRIUtils.Tests
{
    public class WifiProfileTests : TempFolderTestBase
    {
        private const string Tag = "ABC1234";

        private const string Profile = "<?xml version=\"1.0\"?><WLANProfile xmlns=\"http://www.microsoft.com/networking/WLAN/profile/v1\">"
            + "<name>Office</name><SSIDConfig><SSID><name>OfficeNet</name></SSID></SSIDConfig><connectionType>ESS</connectionType>"
            + "<MSM><security><authEncryption><authentication>WPA2PSK</authentication><encryption>AES</encryption></authEncryption>"
            + "<sharedKey><keyType>passPhrase</keyType><protected>false</protected><keyMaterial>s3cret!</keyMaterial></sharedKey>"
            + "</security></MSM></WLANProfile>";

        // The stand-in's scheme: SHA-512 of the tag gives the AES key and the HMAC key;
        // base64 of IV + ciphertext + HMAC of both.
        private static string Encrypt(string xml, string tag)
        {
            // The 64-byte hash is split in half: the first 32 bytes are an AES-256 key and the
            // last 32 are an HMAC-SHA256 key.
            byte[] keys = SHA512.Create().ComputeHash(Encoding.UTF8.GetBytes(tag));
            using (Aes aes = Aes.Create())
            {
                aes.Key = keys.Take(32).ToArray();
                byte[] plain = Encoding.UTF8.GetBytes(xml);
                // Aes.Create supplies a random 16-byte IV, which is stored in front of the
                // ciphertext so the reader can recover it.
                byte[] body = aes.IV.Concat(aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length)).ToArray();
                // The 32-byte tag covers the IV and ciphertext together, so the decoded blob is 16
                // bytes, then the ciphertext, then 32 bytes.
                return Convert.ToBase64String(body.Concat(new HMACSHA256(keys.Skip(32).ToArray()).ComputeHash(body)).ToArray());
            }
        }

        private string WriteFile(string json)
        {
            string file = Path.Combine(Dir, "wifi.json");
            File.WriteAllText(file, json);
            return file;
        }

        [Fact]
        public void DecryptsAndReadsTheProfile()
        {
            var util = new OSRIWifiUtil();
            string file = WriteFile("{\"Data\":\"" + Encrypt(Profile, Tag) + "\"}");

            Assert.True(util.GenDecryptedWifiProfile(file, out string xml, Tag));
            OSRIWifiUtil.WLANProfile profile = util.GenWlanProfileFromXml(xml);

            Assert.Equal("OfficeNet", profile.SSIDConfig.SSID.Name);
            Assert.Equal("WPA2PSK", profile.MSM.Security.AuthEncryption.Authentication);
            Assert.Equal("s3cret!", profile.MSM.Security.SharedKey.KeyMaterial);
        }

        [Fact]
        public void WrongServiceTagFails()
        {
            string file = WriteFile("{\"Data\":\"" + Encrypt(Profile, Tag) + "\"}");

            // One changed character derives entirely different keys, so decryption fails. xml
            // comes back empty rather than null.
            Assert.False(new OSRIWifiUtil().GenDecryptedWifiProfile(file, out string xml, "ABC1235"));
            Assert.Equal(string.Empty, xml);
        }

        /// <summary>
        /// The rows cover a file that does not exist, a JSON null literal and truncated JSON, and
        /// each must fail without throwing.
        /// </summary>
        [Theory]
        [InlineData(null)]
        [InlineData("null")]
        [InlineData("{\"Data\":")]
        public void MissingOrMalformedFileFails(string json)
        {
            string file = json == null ? Path.Combine(Dir, "none.json") : WriteFile(json);

            Assert.False(new OSRIWifiUtil().GenDecryptedWifiProfile(file, out string xml, Tag));
            Assert.Equal(string.Empty, xml);
        }

        [Fact]
        public void ProfileOutsideTheWlanNamespaceGivesAnEmptyProfile()
        {
            // The root here lacks the WLAN profile namespace, so its elements are not read and the
            // result has no fields set instead of an exception.
            OSRIWifiUtil.WLANProfile profile = new OSRIWifiUtil().GenWlanProfileFromXml("<WLANProfile><name>Office</name></WLANProfile>");

            Assert.Null(profile.Name);
        }
    }
}
