/*
 * Reads a partition manifest XML file into Disklayouts, a list of disk layouts that each hold
 * partition schemas. Parse checks that the file exists and, in release builds, that its signature
 * verifies. It then calls QueryDisklayouts, which selects disklayout elements under
 * Object/disklayouts, filters them by condition and mode, and copies their attributes as strings.
 * Partitions with no GUID but a known label get a GPT type GUID from a fixed table. The result
 * stays in DisklayoutsData on the shared instance.
 */
using System;

using System.Collections.Generic;

using System.Linq;


using System.Xml.Linq;

using System.IO;

using utilities;

using System.Xml.Serialization;



namespace OSRIUtils

{
    public class PartitionManifestParser : Singleton<PartitionManifestParser>

    {

        /// <summary>
        /// Holds the last non-blank file passed to Parse; a blank argument leaves the earlier
        /// value.
        /// </summary>
        protected string FilePath { get; set; }



        public Disklayouts DisklayoutsData { get; set; }



        /// <summary>
        /// Returns false on a missing file, a failed signature check, a manifest without its
        /// layouts element, or any exception. A file that loads but has no layouts still returns true.
        /// </summary>
        public bool Parse(string file = null, SchemaCondition condition = SchemaCondition.None, SchemaMode mode = SchemaMode.None)

        {

            bool result = false;

            try

            {

                // FilePath is only recorded here. The checks below use the argument itself, so a
                // blank file returns false even when FilePath was set before.
                if (!string.IsNullOrWhiteSpace(file))

                {

                    FilePath = file;

                }

                                

                LogWrapper.Logger.Info("PartitionManifestParser file: " + file);

                if (!File.Exists(file))

                {

                    LogWrapper.Logger.Warn("PartitionManifestParser file not existed: " + file);

                    return false;

                }



                // The signature is checked only in release builds, and before the XML is loaded.
                if (Utils.IsReleaseBuild() && !UpdateChecker.verifyManifest(file))

                {

                    LogWrapper.Logger.Error("Failed to pass Partition Manifest file signature checking: " + file);

                    return false;

                }

                XDocument doc = XDocument.Load(file);

                // Overwrites any earlier DisklayoutsData, with null when the query fails. If Load
                // throws, the earlier value is kept.
                DisklayoutsData = QueryDisklayouts(doc, condition, mode);

                result = DisklayoutsData != null;

            }

            catch (System.Exception ex)

            {

                LogWrapper.Logger.Error("PartitionManifestParser.Parse exception: " + ex);

            }



            return result;

        }



        /// <summary>
        /// The root's default namespace is applied to element names but not to attributes, since
        /// unprefixed XML attributes have no namespace.
        /// </summary>
        private Disklayouts QueryDisklayouts(XDocument doc, SchemaCondition condition, SchemaMode mode)

        {

            Disklayouts diskLayouts = null;

            XElement root = doc.Root;

            XNamespace ns = root.GetDefaultNamespace();

            IEnumerable<Disklayout> query = null;

            try

            {

                // The source path is evaluated right away, so a missing Object or disklayouts
                // element throws here and gives null. With a None filter every layout passes.
                // Otherwise the attribute must equal the enum's ToString() exactly, and a layout
                // without the attribute never matches.
                query =  (from e in doc.Root.Element(ns + "Object").Element(ns + "disklayouts").Elements(ns + "disklayout")

                           where condition == SchemaCondition.None || (String)e.Attribute("condition") == condition.ToString()

                           where mode == SchemaMode.None || (String)e.Attribute("mode") == mode.ToString()

                           select new Disklayout

                           {

                               // Missing attributes become null through the explicit string
                               // conversion. Size, Index and Weight are not parsed or validated.
                               PartionList = (from r in e.Elements(ns+"partition")

                                              select new PartitionSchema()

                                              {

                                                  Size = (String)r.Attribute("size"),

                                                  Index = (String)r.Attribute("Index"),

                                                  Type = (String)r.Attribute("type"),

                                                  Label = (String)r.Attribute("label"),

                                                  GUID = (String)r.Attribute("GUID"),

                                                  FSType = (String) r.Attribute("FSType"),

                                                  Kind = (String) r.Attribute("kind"),

                                                  Weight = (String) r.Attribute("weight")

                                              }).ToList(),

                               Condition = (String)e.Attribute("condition"),

                               Mode = (String) e.Attribute("mode"),

                               IsDefault = e.Attribute("default")==null ? false: bool.Parse(e.Attribute("default").Value)

                           });

            }

            catch (Exception ex)

            {

                query = null;

                LogWrapper.Logger.Error("PartitionManifestParser.QuerySettings exception: " + ex);

            }





            if (query!=null)

            {

                diskLayouts = new Disklayouts();

                // ToList runs the deferred select, so a 'default' value that bool.Parse rejects
                // throws here, outside the try above. It reaches Parse's catch and makes Parse
                // return false.
                diskLayouts.DisklayoutList = query.ToList<Disklayout>();



                //fill in empty guid value with pre-defined value

                diskLayouts.DisklayoutList.ForEach(p => 

                {

                    p.PartionList.ForEach(t => 

                    {

                        // Labels are matched case-sensitively against the enum names. For example,
                        // label 'ESP' without a GUID gets the EFI system partition type, while
                        // 'esp' stays empty.
                        if (string.IsNullOrEmpty(t.GUID) && t.Label!=null && PartitionTypeGUIDMatchDic.ContainsKey(t.Label))

                        {

                            t.GUID = PartitionTypeGUIDMatchDic[t.Label];

                        }

                    });

                });

            }



            return diskLayouts;

        }



        /// <summary>
        /// Keys are SchemaPartitionType names, and values are GPT partition type GUIDs: EFI system,
        /// Microsoft reserved, basic data for OS and DATA, and Windows recovery for the three tool
        /// and image labels.
        /// </summary>
        protected Dictionary<string, string> PartitionTypeGUIDMatchDic { get; } = new Dictionary<string, string>()

                { { SchemaPartitionType.ESP.ToString(), "C12A7328-F81F-11D2-BA4B-00A0C93EC93B" },

                    {SchemaPartitionType.MSR.ToString(),"E3C9E316-0B5C-4DB8-817D-F92DF00215AE"},

                    {SchemaPartitionType.OS.ToString(),"EBD0A0A2-B9E5-4433-87C0-68B6B72699C7"},

                    {SchemaPartitionType.DATA.ToString(),"EBD0A0A2-B9E5-4433-87C0-68B6B72699C7"},

                    {SchemaPartitionType.WINRETOOLS.ToString(),"DE94BBA4-06D1-4D40-A16A-BFD50179D6AC"},

                    {SchemaPartitionType.Image.ToString(),"DE94BBA4-06D1-4D40-A16A-BFD50179D6AC"},

                    {SchemaPartitionType.DELLSUPPORT.ToString(),"DE94BBA4-06D1-4D40-A16A-BFD50179D6AC"}};



    }



    /// <summary>
    /// XML attribute mapping for XmlSerializer. Parse fills these properties by hand, and every
    /// value stays raw text.
    /// </summary>
    [XmlRoot("partition")]

    public class PartitionSchema

    {

        [XmlAttribute("size")]

        public string Size { get; set; }



        [XmlAttribute("Index")]

        public string Index { get; set; }



        [XmlAttribute("weight")]

        public string Weight { get; set; }



        [XmlAttribute("kind")]

        public string Kind { get; set; }



        [XmlAttribute("type")]

        public string Type { get; set; }



        [XmlAttribute("label")]

        public string Label { get; set; }



        [XmlAttribute("GUID")]

        public string GUID { get; set; }



        [XmlAttribute("FSType")]

        public string FSType { get; set; }

    }



    [XmlRoot("disklayout")]

    public class Disklayout

    {

        [XmlElement("partition")]

        public List<PartitionSchema> PartionList { get; set; }



        [XmlAttribute("condition")]

        public string Condition { get; set; }



        [XmlAttribute("mode")]

        public string Mode { get; set; }



        /// <summary>
        /// Parse sets this to false when the attribute is absent.
        /// </summary>
        [XmlAttribute("default")]

        public bool IsDefault { get; set; }

    }



    [XmlRoot("disklayouts")]

    public class Disklayouts

    {

        [XmlElement("disklayout")]

        public List<Disklayout> DisklayoutList { get; set; }

    }

}
