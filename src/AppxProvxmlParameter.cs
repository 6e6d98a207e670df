/*
 * Describes the shape of a .provxml provisioning document for XmlSerializer and holds the fixed
 * strings used around it: parm names and file suffixes for appx packages, and the pieces of a DISM
 * command that provisions an appx package. The XML maps as a wap-provisioningdoc root holding one
 * characteristic, which holds one nested characteristic, which holds the list of name/value parm
 * elements. Both parameter classes keep their strings as instance fields, so a caller creates an
 * instance to read them.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace OSRIUtils
{
    [XmlRoot(ElementName = "wap-provisioningdoc")]
    public class Wapprovisioningdoc
    {
        [XmlElement(ElementName = "characteristic")]
        public Characteristic Characteristic { get; set; }
        /// <summary>
        /// Not read from or written to the XML; DeserializeProvxmlFile sets it to the path of the
        /// file each document came from.
        /// </summary>
        [XmlIgnore]
        public string ProvxmlFullName { get; set; }
    }

    [XmlRoot(ElementName = "characteristic")]
    public class SubCharacteristic
    {
        [XmlAttribute(AttributeName = "type")]
        public string Type { get; set; }
        /// <summary>
        /// Every parm element directly under the nested characteristic is collected here in
        /// document order.
        /// </summary>
        [XmlElement(ElementName = "parm")]
        public List<Parm> Parm { get; set; }
    }

    [XmlRoot(ElementName = "characteristic")]
    public class Characteristic
    {
        [XmlAttribute(AttributeName = "type")]
        public string Type { get; set; }
        [XmlElement(ElementName = "characteristic")]
        public SubCharacteristic SubCharacteristic { get; set; }
    }

    [XmlRoot(ElementName = "parm")]
    public class Parm
    {
        [XmlAttribute(AttributeName = "name")]
        public string Name { get; set; }
        [XmlAttribute(AttributeName = "value")]
        public string Value { get; set; }
    }

    public class AppxProvxmlParameter
    {
        public readonly string ProductID_Parm = "ProductID";
        public readonly string AppXPath_Parm = "AppXPath";
        public readonly string LicensePath_Parm = "LicensePath";
        public readonly string DependencyPackages_Parm = "DependencyPackages";
        public readonly string InstanceID_Parm = "InstanceID";
        public readonly string OfferID_Parm = "OfferID";
        public readonly string PayloadID_Parm = "PayloadID";
        public readonly string UninstallDisabled_Parm = "UninstallDisabled";
        public readonly string FullyPreInstall_Parm = "FullyPreInstall";
        public readonly string ForceUpdate_Parm = "ForceUpdate";
        public readonly string DependencyPackageSparator = ";";
        public readonly string ProvxmlFileSuffix = ".provxml";
        public readonly string AppxFileSuffix = ".appx";
        public readonly string AUMIDsFileName = "AUMIDs.txt";
        public readonly string UnknownPreInstalldApp = "Unknown PreInstalled Appx App";
    }

    public class DISMAppxParameter
    {
        /// <summary>
        /// Each option fragment below begins with a space, so fragments append straight after this
        /// head; for example head + PackagePathCmd + a path + SkipLicenseCmd + InstallSyntaxTail
        /// forms one complete command line.
        /// </summary>
        public readonly string InstallSyntaxHead = "Dism /Online /Add-ProvisionedAppxPackage";
        public readonly string InstallSyntaxTail = " /Region:\"all\"";
        public readonly string PackagePathCmd = " /PackagePath:";
        public readonly string LicensePathCmd = " /LicensePath:";
        public readonly string SkipLicenseCmd = " /SkipLicense";
        public readonly string DependencyPackagePath = " /DependencyPackagePath:";
        public readonly string BatchInstall_Suffix = ".bat";
    }
}
