/*
 * Models the system-info XML record and answers whether a platform ID is covered by it. A platform
 * matches either BiosID, split on underscores, or the AdditionalSupportedPlatforms list, split on
 * underscores, commas and whitespace. Before an ordinal, case-insensitive comparison, both sides
 * are lower-cased and stripped of leading '0x' and trailing 'h'. RegisterSupportForPlatform
 * appends new IDs to the list, and SaveToFile writes the record back through
 * ManifestUtil.Serialize.
 */
using System;


using System.Linq;


using System.Xml.Serialization;

using utilities;

using System.Text.RegularExpressions;




namespace OSRIUtils

{
    [XmlRoot("systeminfo")]

    public class OSRISysInfo

    {

        /// <summary>
        /// BiosID is split only on underscores. Commas or spaces inside it stay part of a single
        /// token.
        /// </summary>
        private static readonly char[] USB_KEY_CREATION_PLATFORMS_SEPARATORS = new char[] { '_' };

        private static readonly char[] USB_KEY_SUPPORTED_PLATFORMS_SEPARATORS = new char[] { '_', ',', ' ', '\t', '\r', '\n' };

        /// <summary>
        /// Strips any run of leading '0x' and trailing 'h'. For example, '0x0a5bh' becomes '0a5b'.
        /// The middle group excludes 'h', so an ID with an 'h' elsewhere, such as 'abhc', does not
        /// match the pattern and passes through unchanged.
        /// </summary>
        private static readonly string BIOS_ID_PATTERN = @"^(0x)*(?<biosId>[^h]*)(h*)$";



        [XmlElement("BiosID")]

        public string BiosID { get; set; }

        

        [XmlElement("ServiceTag")]

        public string ServiceTag { get; set; }



        [XmlElement("Make")]

        public string Make { get; set; }



        [XmlElement("Model")]

        public string Model { get; set; }



        [XmlElement("ImageUrl")]

        public string ImageUrl { get; set; }



        [XmlElement("CreationTime")]

        public string CreationTime { get; set; }

        

        [XmlElement("AdditionalSupportedPlatforms")]

        public string AdditionalSupportedPlatforms { get; set; }



        /// <summary>
        /// True when the platform is the creation platform or any additional one. A null platformID
        /// means the running machine's ID.
        /// </summary>
        public bool Support(string platformID = null)

        {

            return IsSameTo(platformID) || IsSupportedPlatform(this.AdditionalSupportedPlatforms, platformID);

        }



        public bool IsSameTo (string platformID = null)

        {

            return this.IsSupportedPlatform(this.BiosID, USB_KEY_CREATION_PLATFORMS_SEPARATORS, platformID);

        }



        public bool IsSupportedPlatform(string supportedPlatformIds, string platformID = null)

        {

            return IsSupportedPlatform(supportedPlatformIds, USB_KEY_SUPPORTED_PLATFORMS_SEPARATORS, platformID);

        }



        /// <summary>
        /// An empty or blank list returns false before any platform lookup. A null platformID is
        /// then resolved through utilities.SystemInfo.GetPlatformID. For example, a stored
        /// '0x0A5B,0B1Ch' and a platform '0a5bh' both normalize so that '0a5b' matches.
        /// </summary>
        private bool IsSupportedPlatform(string supportedPlatformIds, char[] separtors, string platformID = null)

        {

            if (separtors == null || separtors.Length == 0)

            {

                throw new ArgumentNullException("separtors");

            }

            

            if (string.IsNullOrWhiteSpace(supportedPlatformIds))

            {

                return false;

            }

            

            if (platformID == null)

            {

                platformID = utilities.SystemInfo.GetPlatformID();

            }

            platformID = Regex.Replace(platformID.ToLower(), BIOS_ID_PATTERN, "${biosId}");



            if (!string.IsNullOrWhiteSpace(supportedPlatformIds))

            {

                // Trimming first keeps outer whitespace out of the first and last tokens when
                // splitting on underscores only. RemoveEmptyEntries drops gaps left by adjacent
                // separators.
                supportedPlatformIds = supportedPlatformIds.Trim();

                return supportedPlatformIds.Split(separtors, StringSplitOptions.RemoveEmptyEntries).ToList()

                                    .Exists(biosId => 

                                        string.Equals(

                                            platformID, 

                                            Regex.Replace(biosId.ToLower(), BIOS_ID_PATTERN, "${biosId}"), 

                                            StringComparison.OrdinalIgnoreCase));

            }



            return false;

        }



        /// <summary>
        /// Throws ArgumentException on a blank ID. An empty list takes the ID as is, without
        /// checking BiosID and without logging. Otherwise the ID is appended after a comma only if
        /// Support does not already match it, so IDs that are equal after normalization, or equal
        /// to BiosID, are not added twice.
        /// </summary>
        public void RegisterSupportForPlatform(string platformId)

        {

            if (string.IsNullOrWhiteSpace(platformId))

            {

                throw new ArgumentException("platformId");

            }



            if (string.IsNullOrWhiteSpace(this.AdditionalSupportedPlatforms))

            {

                this.AdditionalSupportedPlatforms = platformId;

            }

            else if (!this.Support(platformId))

            {

                var prevSupports = this.AdditionalSupportedPlatforms;

                this.AdditionalSupportedPlatforms += "," + platformId;



                LogWrapper.Logger.Info("Addtional supported platform list is updated from '" + prevSupports + 

                    "' to '" + this.AdditionalSupportedPlatforms + "'.");

            }

        }



        /// <summary>
        /// Returns false without throwing when the path is blank or ManifestUtil.Serialize reports
        /// failure. Both outcomes are logged.
        /// </summary>
        public bool SaveToFile(string sysInfoPath)

        {

            if (string.IsNullOrWhiteSpace(sysInfoPath))

            {

                LogWrapper.Logger.Error("Destination path of OSRI system info xml file cannot be null or empty.");

                return false;

            }



            if (ManifestUtil.Serialize<OSRISysInfo>(this, sysInfoPath, true))

            {

                LogWrapper.Logger.Info("Updated OSRI system info file is saved to '" + sysInfoPath + "' successfully.");

                return true;

            }

            else

            {

                LogWrapper.Logger.Error("Failed to save OSRI system info xml file.");

                return false;

            }

        }

    }

}
