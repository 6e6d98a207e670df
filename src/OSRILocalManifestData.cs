/*
 * Maps the local manifest XML to objects for XmlSerializer. A system root holds ossets, drivers
 * and apps lists, and their os, driver and app elements carry title, sha256 and size attributes
 * plus a text value.
 */
namespace OSRIUtils
{
    using System;
    using System.Collections.Generic;
    using System.Xml;
    using utilities;
    using System.Xml.Serialization;

    /// <summary>
    /// Local manifest data object for OSRI
    /// </summary>
    [Serializable]
    [XmlRoot("system")]
    public class OSRILocalManifestData
    {
        [XmlArray("ossets")]
        [XmlArrayItem("os")]
        public List<OSSets> LocalOSList { get; set; }

        [XmlArray("drivers")]
        [XmlArrayItem("driver")]
        public List<Drivers> LocalDriverList { get; set; }

        [XmlArray("apps")]
        [XmlArrayItem("app")]
        public List<Apps> LocalAppList { get; set; }

    }

    /// <summary>
    /// Attributes shared by all three entry kinds; size is kept as a string, as it appears in the
    /// XML.
    /// </summary>
    [Serializable]
    public class BaseFileInfo
    {
        [XmlAttribute("title")]
        public string Title { get; set; }

        [XmlAttribute("sha256")]
        public string Sha256 { get; set; }

        [XmlAttribute("size")]
        public string Size { get; set; }
    }

    [Serializable]
    public class OSSets : BaseFileInfo
    {
        /// <summary>
        /// The element's text content, which ParseDataToFileList collects into its file list.
        /// </summary>
        [XmlText]
        public string OS { get; set; }
    }

    [Serializable]
    public class Drivers : BaseFileInfo
    {
        [XmlText]
        public string Driver { get; set; }
    }

    [Serializable]
    public class Apps : BaseFileInfo
    {
        [XmlText]
        public string APP { get; set; }
    }

}
