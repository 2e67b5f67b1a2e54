using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Xml;
using UserImportTool.Properties;

namespace UserImportTool
{
    /// <summary>
    /// This class manages all the mapping in the data form.
    /// </summary>
    public static class MappingManager
    {
        private static string _mappingFilePath;

        /// <summary>
        /// Static constructor.
        /// Sets the path and name of the mapping file.
        /// </summary>
        static MappingManager()
        {
            // The configured folder is appended to the common application data folder by plain
            // concatenation, so the setting must carry its own leading separator.
            string filePath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) +
                AppSettings.Default.MappingFilePath;
            _mappingFilePath = filePath + AppSettings.Default.MappingFile;

            //Creates the folder if it does not exist.
            try
            {
                // The folder is only created when the file is absent; an existing file implies the
                // folder exists.
                if (!File.Exists(_mappingFilePath))
                {
                    Directory.CreateDirectory(filePath);
                }
            }
            catch (Exception ex)
            {
                Logger.Log.Error(ex);
                // Thrown from the static constructor, so any first use of this class fails with a
                // TypeInitializationException.
                throw new Exception("Cannot access mapping file.");
            }
        }

        /// <summary>
        /// Builds an XPath string literal that is safe for any value.
        /// </summary>
        /// <param name="value">The value to quote.</param>
        /// <returns>The quoted XPath literal.</returns>
        private static string ToXPathLiteral(string value)
        {
            if (value == null)
            {
                return "''";
            }
            // With no single quote the value can sit inside single quotes as is.
            if (!value.Contains("'"))
            {
                return "'" + value + "'";
            }
            // Holds a single quote but no double quote, so double quotes can wrap it.
            if (!value.Contains("\""))
            {
                return "\"" + value + "\"";
            }
            // Holds both quote kinds, so it is split at each single quote and rebuilt with concat;
            // a'b"c becomes concat('a', "'", 'b"c').
            return "concat('" + value.Replace("'", "', \"'\", '") + "')";
        }

        /// <summary>
        /// Checks if this map already exist.
        /// </summary>
        /// <param name="mapping">The object to check.</param>
        /// <returns></returns>
        public static bool IsMappingsIdentical(Mapping mapping)
        {
            string checkName = mapping.Name;

            XmlDocument doc = new XmlDocument();
            XmlNodeList nodes = null;

            using (StreamReader sr = new StreamReader(_mappingFilePath))
            {
                doc.LoadXml(sr.ReadToEnd());
            }

            //Looks for the name of the map.
            nodes = doc.SelectNodes(string.Format("/MapsList/Map[@MapName={0}]", ToXPathLiteral(checkName)));

            if (nodes != null)
            {
                foreach (XmlNode node in nodes)
                {
                    // A stored map only counts when its directory-only flag matches; the same name
                    // may exist once per flag value.
                    if (Convert.ToBoolean(node.Attributes["isAdOnly"].Value) == mapping.IsAdOnly)
                    {
                        List<MappingDataUIObject> savedMappingDataUIObjects = new List<MappingDataUIObject>();
                        foreach (XmlNode childNode in node)
                        {
                            // Type is not read here, so two maps differing only in Type compare as
                            // identical.
                            MappingDataUIObject savedObject = new MappingDataUIObject();
                            savedObject.Description = childNode.Attributes["Description"].Value;
                            savedObject.Name = childNode.Attributes["Name"].Value;
                            savedObject.MappedName = childNode.Attributes["MappedName"].Value;

                            savedMappingDataUIObjects.Add(savedObject);
                        }

                        // Different entry counts can never match, so the pairwise comparison is
                        // skipped.
                        if (mapping.MappingData.Count == savedMappingDataUIObjects.Count)
                        {
                            // Counts the matching pairs across both lists and compares with the
                            // saved count. Duplicate entries in either list add extra pairs, so
                            // the count can come out equal or unequal without an exact one-to-one
                            // match.
                            if (savedMappingDataUIObjects.Count ==
                                (
                                  from savedMappingDataUIObject in savedMappingDataUIObjects
                                  from mappingDataUIObject in mapping.MappingData
                                  select new { savedMappingDataUIObject, mappingDataUIObject })
                                  .Where(d => d.mappingDataUIObject.Description.Equals(d.savedMappingDataUIObject.Description, StringComparison.InvariantCultureIgnoreCase) &&
                                              d.mappingDataUIObject.Name.Equals(d.savedMappingDataUIObject.Name, StringComparison.InvariantCultureIgnoreCase) &&
                                              d.mappingDataUIObject.MappedName.Equals(d.savedMappingDataUIObject.MappedName, StringComparison.InvariantCultureIgnoreCase))
                                  .Select(d => d.savedMappingDataUIObject).Count())
                            {
                                return true;
                            }
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Compares newly created mapping with already saved ones.
        /// </summary>
        /// <param name="checkName"></param>
        /// <returns></returns>
        public static bool IsValidName(string checkName)
        {
            // With no file yet, every name is free.
            if (File.Exists(_mappingFilePath))
            {
                try
                {
                    XmlDocument doc = new XmlDocument();
                    XmlNode node = null;
                    using (StreamReader sr = new StreamReader(_mappingFilePath))
                    {
                        doc.LoadXml(sr.ReadToEnd());
                    }

                    //Looks for the name of the map.
                    node = doc.SelectSingleNode(string.Format("/MapsList/Map[@MapName={0}]", ToXPathLiteral(checkName)));
                    // Any map with this name makes it taken, whatever its directory-only flag.
                    if (node == null)
                    {
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log.Error(ex);
                    throw new Exception("Invalid mapping name.");
                }
            }
            else
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Saves the map to the mapping file.
        /// </summary>
        /// <param name="mapping">Map object.</param>
        /// <param name="isAdOnly">Whether the map is for AD Only.</param>
        public static void SaveMap(Mapping mapping, bool isAdOnly)
        {
            List<MappingDataUIObject> mappingData = mapping.MappingData;
            mapping.IsAdOnly = isAdOnly;
            string mapName = mapping.Name;

            //Creates XML document for the map data.
            XmlDocument doc = new XmlDocument();
            XmlNode rootNode;

            //Creates a new XML file if the mapping file does not exist.
            //Or appends a new map to the existing XML file.
            if (File.Exists(_mappingFilePath))
            {
                //Remove existing mapping if it is in the list.
                try
                {
                    // Removes the map with the same name and flag before writing, so saving replaces
                    // rather than duplicates. Failures are only logged, which also covers a name that
                    // was not found.
                    RemoveMapByName(mapping.Name, isAdOnly);
                }
                catch (Exception ex)
                {
                    Logger.Log.Warn(ex);
                }

                try
                {
                    // Reread after the removal so the document reflects the file with the old map
                    // gone.
                    using (StreamReader sr = new StreamReader(_mappingFilePath))
                    {
                        doc.LoadXml(sr.ReadToEnd());
                    }
                    rootNode = doc.SelectSingleNode("MapsList");
                }
                catch (Exception ex)
                {
                    Logger.Log.Error(ex);
                    throw new Exception("Error while reading file.");
                }
            }
            else
            {
                //Creates XML document tree for the new mapping data.
                XmlDeclaration xmldecl = doc.CreateXmlDeclaration("1.0", "utf-8", null);
                rootNode = doc.CreateElement("MapsList");
                // DocumentElement is still null here, so the declaration is inserted as the first
                // node.
                doc.InsertBefore(xmldecl, doc.DocumentElement);
                doc.AppendChild(rootNode);
            }

            try
            {
                //Creates a map element.
                XmlElement mapDocumentNode = doc.CreateElement("Map");
                mapDocumentNode.SetAttribute("MapName", mapName);
                mapDocumentNode.SetAttribute("isAdOnly", isAdOnly.ToString());
                // Appended and then prepended, which moves the new map to the head; LoadMaps
                // returns maps in file order, so the newest comes first.
                rootNode.AppendChild(mapDocumentNode);
                //Moves the map to the top of the list.
                doc.DocumentElement.PrependChild(mapDocumentNode);

                //Property nodes.
                foreach (MappingDataUIObject uiObject in mappingData)
                {
                    XmlElement propertyNode = doc.CreateElement("Property");
                    propertyNode.SetAttribute("Name", uiObject.Name);
                    propertyNode.SetAttribute("Type", uiObject.Type);
                    propertyNode.SetAttribute("Description", uiObject.Description);
                    propertyNode.SetAttribute("MappedName", uiObject.MappedName);
                    mapDocumentNode.AppendChild(propertyNode);
                }

                // The whole file is rewritten from this document each time.
                doc.Save(_mappingFilePath);
            }
            catch (Exception ex)
            {
                Logger.Log.Error(ex);
                throw new Exception("Error while saving data.");
            }
        }

        /// <summary>
        /// Loads maps from the mapping file.
        /// Maps are used to populate the comboBox mapping.
        /// </summary>
        /// <param name="isAdOnly">Set to return mapping only for AD.</param>
        /// <returns>List of Maps.</returns>
        public static List<Mapping> LoadMaps(bool isAdOnly)
        {
            // Returns null rather than an empty list when no file exists, so callers must check
            // for null.
            if (!File.Exists(_mappingFilePath))
            {
                return null;
            }

            List<Mapping> maps = new List<Mapping>();

            try
            {
                XmlDocument doc = new XmlDocument();
                XmlNode node = null;

                using (StreamReader sr = new StreamReader(_mappingFilePath))
                {
                    doc.LoadXml(sr.ReadToEnd());
                }
                node = doc.SelectSingleNode("MapsList");

                XmlNodeList mapsNodeList = node.ChildNodes;

                foreach (XmlNode mapNode in mapsNodeList)
                {
                    // Maps with no property entries are skipped.
                    if (!string.IsNullOrEmpty(mapNode.InnerXml))
                    {
                        List<MappingDataUIObject> mappingData = new List<MappingDataUIObject>();

                        Mapping mapping = new Mapping();
                        mapping.IsAdOnly = Convert.ToBoolean(mapNode.Attributes["isAdOnly"].Value);
                        if (mapping.IsAdOnly == isAdOnly)
                        {
                            // The list is passed before it is filled; the entries added below
                            // appear in the mapping only if Add keeps this same list.
                            mapping.Add(mapNode.Attributes["MapName"].Value, mappingData);

                            foreach (XmlNode childNode in mapNode.ChildNodes)
                            {
                                MappingDataUIObject uiObject = new MappingDataUIObject();
                                uiObject.Description = childNode.Attributes["Description"].Value;
                                uiObject.Name = childNode.Attributes["Name"].Value;
                                uiObject.Type = childNode.Attributes["Type"].Value;
                                uiObject.MappedName = childNode.Attributes["MappedName"].Value;

                                mappingData.Add(uiObject);
                            }

                            maps.Add(mapping);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log.Error(ex);
                throw new Exception("Error while loading maps");
            }

            return maps;
        }

        /// <summary>
        /// Remove existing map from the mapping file.
        /// </summary>
        /// <param name="mappingName">Name of the map to be removed.</param>
        /// <param name="isAdOnly">Whether the map is for AD Only.</param>
        public static void RemoveMapByName(string mappingName, bool isAdOnly)
        {
            //Returns if the mappingName is empty.
            if (string.IsNullOrEmpty(mappingName))
            {
                // An empty name is a no-op, so no file access happens.
                return;
            }
            //Selected map value.
            string mapName = mappingName;
            //Reads through the mappipng file.
            try
            {
                XmlDocument doc = new XmlDocument();
                using (StreamReader sr = new StreamReader(_mappingFilePath))
                {
                    doc.LoadXml(sr.ReadToEnd());
                }

                //Get correct map node and remove it from the file.
                XmlNode mapNode = doc.SelectSingleNode(string.Format("/MapsList/Map[@MapName={0} and @isAdOnly='{1}']", ToXPathLiteral(mapName), isAdOnly));
                XmlNode mapDocumentNode = doc.SelectSingleNode("/MapsList");
                // When no map has this name and flag, mapNode is null, the removal throws and the
                // caller gets the wrapped error.
                mapDocumentNode.RemoveChild(mapNode);
                doc.Save(_mappingFilePath);
            }
            catch (Exception ex)
            {
                Logger.Log.Error(ex.Message, ex);
                throw new Exception("Error while removing map.");
            }
        }

        /// <summary>
        /// Removes a map from the map file.
        /// </summary>
        /// <param name="mapping">Map object.</param>
        public static void RemoveMap(Mapping mapping)
        {
            //Returns if the mappingName is empty.
            if (mapping == null || string.IsNullOrEmpty(mapping.Name))
            {
                return;
            }
            //Selected map value.
            string mapName = mapping.Name;
            try
            {
                //Reads through the mappipng file.
                XmlDocument doc = new XmlDocument();
                using (StreamReader sr = new StreamReader(_mappingFilePath))
                {
                    doc.LoadXml(sr.ReadToEnd());
                }

                XmlNodeList nodes = null;

                //Looks for the name of the map.
                nodes = doc.SelectNodes(string.Format("/MapsList/Map[@MapName={0}]", ToXPathLiteral(mapName)));

                // Only the first map matching the name, flag and entries is removed; the file is
                // saved even when none matched.
                if (nodes != null)
                {
                    //Goes through the list of maps.
                    foreach (XmlNode node in nodes)
                    {
                        // The name alone is not enough; the flag and the entries must also match,
                        // as in IsMappingsIdentical.
                        if (Convert.ToBoolean(node.Attributes["isAdOnly"].Value) == mapping.IsAdOnly)
                        {
                            List<MappingDataUIObject> savedMappingDataUIObjects = new List<MappingDataUIObject>();
                            foreach (XmlNode childNode in node)
                            {
                                MappingDataUIObject savedObject = new MappingDataUIObject();
                                savedObject.Description = childNode.Attributes["Description"].Value;
                                savedObject.Name = childNode.Attributes["Name"].Value;
                                savedObject.MappedName = childNode.Attributes["MappedName"].Value;

                                savedMappingDataUIObjects.Add(savedObject);
                            }

                            if (mapping.MappingData.Count == savedMappingDataUIObjects.Count)
                            {
                                if (savedMappingDataUIObjects.Count ==
                                    (
                                      from savedMappingDataUIObject in savedMappingDataUIObjects
                                      from mappingDataUIObject in mapping.MappingData
                                      select new { savedMappingDataUIObject, mappingDataUIObject })
                                      .Where(d => d.mappingDataUIObject.Description.Equals(d.savedMappingDataUIObject.Description, StringComparison.InvariantCultureIgnoreCase) &&
                                                  d.mappingDataUIObject.Name.Equals(d.savedMappingDataUIObject.Name, StringComparison.InvariantCultureIgnoreCase) &&
                                                  d.mappingDataUIObject.MappedName.Equals(d.savedMappingDataUIObject.MappedName, StringComparison.InvariantCultureIgnoreCase))
                                      .Select(d => d.savedMappingDataUIObject).Count())
                                {
                                    XmlNode mapDocumentNode = doc.SelectSingleNode("MapsList");
                                    mapDocumentNode.RemoveChild(node);
                                    break;
                                }
                            }
                        }
                    }
                }

                doc.Save(_mappingFilePath);
            }
            catch (Exception ex)
            {
                Logger.Log.Error(ex.Message, ex);
                throw new Exception("Error while removing map.");
            }
        }

        /// <summary>
        /// Renames map in the mapping file.
        /// </summary>
        /// <param name="newName">New name of the map.</param>
        /// <param name="mapping">Old map to be renamed.</param>
        public static void RenameMap(string newName, Mapping mapping)
        {
            //Returns if no mapping is selecter.
            if (string.IsNullOrEmpty(newName) || string.IsNullOrEmpty(mapping.Name))
            {
                return;
            }
            //Reads through the mappipng file.
            try
            {
                XmlDocument doc = new XmlDocument();
                XmlNodeList nodes = null;
                using (StreamReader sr = new StreamReader(_mappingFilePath))
                {
                    doc.LoadXml(sr.ReadToEnd());
                }

                //Looks for the name of the map.
                nodes = doc.SelectNodes(string.Format("/MapsList/Map[@MapName={0}]", ToXPathLiteral(mapping.Name)));
                //Goes through the list of maps.
                if (nodes != null)
                {
                    //Goes through the list of maps.
                    foreach (XmlElement node in nodes)
                    {
                        // Renames only the first map matching the name, flag and entries; when
                        // none match, the file is saved unchanged.
                        if (Convert.ToBoolean(node.Attributes["isAdOnly"].Value) == mapping.IsAdOnly)
                        {
                            List<MappingDataUIObject> savedMappingDataUIObjects = new List<MappingDataUIObject>();
                            foreach (XmlNode childNode in node)
                            {
                                MappingDataUIObject savedObject = new MappingDataUIObject();
                                savedObject.Description = childNode.Attributes["Description"].Value;
                                savedObject.Name = childNode.Attributes["Name"].Value;
                                savedObject.MappedName = childNode.Attributes["MappedName"].Value;

                                savedMappingDataUIObjects.Add(savedObject);
                            }

                            if (mapping.MappingData.Count == savedMappingDataUIObjects.Count)
                            {
                                if (savedMappingDataUIObjects.Count ==
                                    (
                                      from savedMappingDataUIObject in savedMappingDataUIObjects
                                      from mappingDataUIObject in mapping.MappingData
                                      select new { savedMappingDataUIObject, mappingDataUIObject })
                                      .Where(d => d.mappingDataUIObject.Description.Equals(d.savedMappingDataUIObject.Description, StringComparison.InvariantCultureIgnoreCase) &&
                                                  d.mappingDataUIObject.Name.Equals(d.savedMappingDataUIObject.Name, StringComparison.InvariantCultureIgnoreCase) &&
                                                  d.mappingDataUIObject.MappedName.Equals(d.savedMappingDataUIObject.MappedName, StringComparison.InvariantCultureIgnoreCase))
                                      .Select(d => d.savedMappingDataUIObject).Count())
                                {
                                    // The new name is not checked against existing maps, so two
                                    // maps can end up sharing it.
                                    node.SetAttribute("MapName", newName);
                                    break;
                                }
                            }
                        }
                    }
                }

                //Saves changes to the file.
                doc.Save(_mappingFilePath);
            }
            catch (Exception ex)
            {
                Logger.Log.Error(ex.Message, ex);
                throw new Exception("Error while renaming.");
            }
        }
    }
}
