/*
 * Turns a stored Wi-Fi profile file into usable settings in two steps. GenDecryptedWifiProfile
 * reads a JSON file and passes its Data field, with a service tag, to
 * utilities.Utils.DecryptedWifiProfile, producing profile XML. GenWlanProfileFromXml then
 * deserializes that XML into the nested WLANProfile classes, which mirror the Windows WLAN profile
 * elements for name, SSID, connection and MSM security. Both methods log exceptions and absorb
 * them rather than throwing.
 */
using TorritixExcaliburShareWinRE;

using System;



using System.Text;

using System.Xml.Serialization;

using System.IO;

using utilities;

using Newtonsoft.Json;



namespace OSRIUtils

{
    public class OSRIWifiUtil : Singleton<OSRIWifiUtil>

    {


        /// <summary>
        /// Shape of the JSON file: a single Data string. Json.NET binds it through the one-argument
        /// constructor, matching the parameter by name.
        /// </summary>
        public class WifiInfo

        {

            public string Data { get; set; }

            public WifiInfo(string data)

            {

                this.Data = data;

            }

        }

        /// <summary>

        /// this function generate the  WifiProfile which is decrypting

        /// </summary>

        public bool GenDecryptedWifiProfile(string sourceFilePath, out string profileXML, string serviceTag)

        {

            bool bResult = false;

            profileXML = string.Empty;

            try

            {

                LogWrapper.Logger.Info("Start GenDecryptedWifiProfile: sourceFilePath=" + sourceFilePath);

                profileXML = string.Empty;



                // A missing file returns false without writing the result log line.
                if (!File.Exists(sourceFilePath))

                {

                    return false;

                }

                StringBuilder sbJsonData = new StringBuilder();



                using (StreamReader readFile = new StreamReader(sourceFilePath))

                {

                    string line;



                    // Line breaks are normalized by AppendLine; they are whitespace to the JSON
                    // parser either way.
                    while ((line = readFile.ReadLine()) != null)

                    {

                        sbJsonData.AppendLine(line);

                    }

                }



                string jsonData = sbJsonData.ToString();

                sbJsonData.Clear();



                var wifiProFile = JsonConvert.DeserializeObject<WifiInfo>(jsonData);



                // Empty input or literal 'null' deserializes to null, and the result stays false.
                if (wifiProFile != null)

                {

                    bResult = utilities.Utils.DecryptedWifiProfile(wifiProFile.Data, serviceTag, out profileXML);

                }

            }

            catch (Exception ex)

            {

                // Read, parse and decrypt errors are logged by message only, and the method
                // returns false.
                LogWrapper.Logger.Error(ex.Message);

            }



            LogWrapper.Logger.Info("GenDecryptedWifiProfile: result=" + bResult.ToString());

            return bResult;

        }



        /// <summary>
        /// Returns an empty WLANProfile, not null, when the XML cannot be read, so callers have to
        /// check fields such as Name. A null profileXml also ends there, through the exception from
        /// GetBytes.
        /// </summary>
        public WLANProfile GenWlanProfileFromXml(string profileXml)

        {

            WLANProfile myProfile = new WLANProfile();

            try

            {

                XmlSerializer serializer = new XmlSerializer(typeof(WLANProfile));

                MemoryStream memstrm = new MemoryStream(Encoding.UTF8.GetBytes(profileXml));

                myProfile = (WLANProfile)serializer.Deserialize(memstrm);

                memstrm.Dispose();

            }

            catch (Exception ex)

            {

                LogWrapper.Logger.Error("OSRIWifiUtil.GenWlanProfileFromXml():" + ex.Message);

            }

            return myProfile;

        }



        /// <summary>
        /// The root element must be WLANProfile in the WLAN profile v1 namespace, or XmlSerializer
        /// throws. Nested elements inherit this namespace; their own XmlRoot attributes only apply
        /// when they are serialized as a root.
        /// </summary>
        [Serializable]

        [XmlRoot("WLANProfile", Namespace = "http://www.microsoft.com/networking/WLAN/profile/v1", IsNullable = false)]

        public class WLANProfile
        {

            [XmlElement("name")]

            public string Name { get; set; }



            [XmlElement("SSIDConfig")]

            public SSIDConfig SSIDConfig { get; set; }



            [XmlElement("connectionType")]

            public string ConnectionType { get; set; }



            [XmlElement("connectionMode")]

            public string ConnectionMode { get; set; }



            [XmlElement("MSM")]

            public MSM MSM { get; set; }

        }



        [XmlRoot("SSIDConfig")]

        public class SSIDConfig
        {

            [XmlElement("SSID")]

            public SSID SSID { get; set; }

        }



        [XmlRoot("SSID")]

        public class SSID
        {

            /// <summary>
            /// Both the hex and the plain form of the SSID are kept as text, exactly as in the XML.
            /// </summary>
            [XmlElement("hex")]

            public string Hex { get; set; }



            [XmlElement("name")]

            public string Name { get; set; }

        }



        [XmlRoot("MSM")]

        public class MSM
        {

            [XmlElement("security")]

            public Security Security { get; set; }

        }



        [XmlRoot("security")]

        public class Security
        {

            [XmlElement("authEncryption")]

            public AuthEncryption AuthEncryption { get; set; }



            [XmlElement("sharedKey")]

            public SharedKey SharedKey { get; set; }

        }



        [XmlRoot("authEncryption")]

        public class AuthEncryption
        {

            [XmlElement("authentication")]

            public string Authentication { get; set; }



            [XmlElement("encryption")]

            public string Encryption { get; set; }



            [XmlElement("useOneX")]

            public string UseOneX { get; set; }

        }



        [XmlRoot("sharedKey")]

        public class SharedKey
        {

            [XmlElement("keyType")]

            public string KeyType { get; set; }



            /// <summary>
            /// Kept as raw text; whether keyMaterial is protected is not interpreted here.
            /// </summary>
            [XmlElement("protected")]

            public string Protected { get; set; }



            [XmlElement("keyMaterial")]

            public string KeyMaterial { get; set; }

        }

    }

}
