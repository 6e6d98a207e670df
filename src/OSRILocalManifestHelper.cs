/*
 * Reads and writes the local manifest file kept under a work directory at
 * localManifests/osri_local_manifest.xml. GetLocalManifestData builds that path and deserializes
 * the file through ParseFileToManifestData. ParseDataToFileList flattens the result into one list
 * of entry texts. Dump serializes a manifest object back to the same layout, with an XML
 * declaration and without namespace declarations. Callers reach it through the shared singleton
 * instance.
 */
namespace OSRIUtils
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.IO;
    using utilities;
    using System.Xml.Linq;
    using System.Xml.Serialization;

    public class OSRILocalManifestHelper : Singleton<OSRILocalManifestHelper>
    {
        private const string CURRENT_CLASS_NAME = "OSRILocalManifestHelper";
        private const string ROOT_NAME = "system";
        private const string XML_VERSION = "1.0";
        private const string XML_ENCODING = "utf-8";

        public const string FILE_NAME = "osri_local_manifest.xml";
        public const string Local_Manifests = "localManifests";


        /// <summary>
        /// Parse file to local manifest data object.
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public OSRILocalManifestData ParseFileToManifestData(string filePath)
        {
            // Stays null when the file is missing or cannot be parsed, so callers must handle
            // null.
            OSRILocalManifestData localManifestData = null;
            try
            {
                LogWrapper.Logger.Info("OSRILocalManifestHelper parse file: " + filePath);
                if (!File.Exists(filePath))
                {
                    LogWrapper.Logger.Warn("OSRILocalManifestHelper file not existed: " + filePath);
                    return localManifestData;
                }

                // xElement convert to local mainfest data object

                localManifestData = utilities.ManifestUtil.DeserializeForXmlData<OSRILocalManifestData>(XDocument.Load(filePath).Root, "");
            }
            catch (Exception ex)
            {
                // Failed to parse the file.
                LogWrapper.Logger.Error("OsriLocalManifestGen Parse, exception is " + ex.Message);
            }

            return localManifestData;
        }


        /// <summary>
        /// Dump local manifest data object to file.
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="osriLocalManifestData"></param>
        /// <returns></returns>
        public bool Dump(string filePath, OSRILocalManifestData osriLocalManifestData)
        {
            bool ret = false;
            // Rejects null, empty or whitespace paths before touching the file system.
            if (string.IsNullOrWhiteSpace(filePath))
            {
                LogWrapper.Logger.Warn("OSRILocalManifestHelper dump, path is empty!");
                return false;
            }

            try
            {
                // The old file is removed before serializing, so if serialization then fails, no
                // file is left at the path.
                if(File.Exists(filePath))
                {
                    File.Delete(filePath);
                }

                // Creates the parent folders if needed. A bare file name gives an empty directory
                // name, which makes this call throw, and the catch then turns that into false.
                Directory.CreateDirectory(Path.GetDirectoryName(filePath));

                XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
                // An empty prefix mapped to an empty namespace keeps the serializer from writing
                // the default xsi and xsd namespace declarations on the root.
                ns.Add("", "");

                string xmlDataStr = utilities.ManifestUtil.SerializeToXmlData(osriLocalManifestData, ns);
                if (!string.IsNullOrEmpty(xmlDataStr))
                {
                    // Re-parsed so the root can be placed in a new document that carries the
                    // version 1.0, utf-8 declaration.
                    var rootElement = XDocument.Parse(xmlDataStr)?.Root;

                    XDocument xdoc = new XDocument(new XDeclaration(XML_VERSION, XML_ENCODING, null));
                    xdoc.Add(rootElement);

                    // Elements without a namespace lose any xmlns attribute and take their
                    // parent's namespace, which keeps every element unqualified under an
                    // unqualified root.
                    foreach (XElement el in xdoc.Root.Descendants())
                    {
                        if (el.Name.NamespaceName == "")
                        {
                            el.Attributes("xmlns").Remove();
                            el.Name = el.Parent.Name.Namespace + el.Name.LocalName;
                        }
                    }

                    // Only a non-empty serialized string leads to a saved file and a true result.
                    xdoc?.Save(filePath);
                    ret = true;
                }
                else
                {
                    ret = false;
                    LogWrapper.Logger.Info("OSRILocalManifestHelper dump " + filePath + " fail!");
                }
            }
            catch (Exception ex)
            {
                // Failed to dump the file.
                LogWrapper.Logger.Error("OSRILocalManifestHelper dump, exception is " + ex.Message);
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Get file list to process.
        /// </summary>
        /// <param name="workDir"></param>
        /// <returns></returns>
        public List<string> ParseDataToFileList(string workDir)
        {
            // Null when the manifest file is missing or unreadable; an empty list is then
            // returned.
            OSRILocalManifestData localManifestData = GetLocalManifestData(workDir);
            List<string> localList = new List<string>();
            if (localManifestData != null)
            {
                // Entries are appended apps first, then drivers, then OS images; a missing list is
                // skipped through the null-conditional call.
                localManifestData.LocalAppList?.ForEach(p =>
                {
                    localList.Add(p.APP);
                });

                localManifestData.LocalDriverList?.ForEach(p =>
                {
                    localList.Add(p.Driver);
                });

                localManifestData.LocalOSList?.ForEach(p =>
                {
                    localList.Add(p.OS);
                });
            }

            LogWrapper.Logger.Info(string.Format("{0}.ParseDataToFileList: workDir={1},manifestFileName={2},file count={3}", CURRENT_CLASS_NAME, workDir, localManifestData, localList?.Count));
            return localList;
        }

        public OSRILocalManifestData GetLocalManifestData(string workDir)
        {
            OSRILocalManifestData localManifestData = new OSRILocalManifestData();
            // A missing work directory yields an empty manifest object, whereas an existing
            // directory without a readable file yields null from the parser.
            if (Directory.Exists(workDir))
            {
                string manifestFilePath = GetCurrentWorkManifestFile(workDir);
                localManifestData = Singleton<OSRILocalManifestHelper>.Instance.ParseFileToManifestData(manifestFilePath);
            }

            return localManifestData;
        }

        public string GetCurrentWorkManifestFile(string currentWorkRoot)
        {
            // For the work root D:\work this gives D:\work\localManifests\osri_local_manifest.xml.
            return Path.Combine(currentWorkRoot, OSRILocalManifestHelper.Local_Manifests, OSRILocalManifestHelper.FILE_NAME);
        }
    }
}
