/*
 * Stores server settings in one indented XML file in a fixed namespace, inside a folder given at
 * construction: the client position and admin password hash, network ports with per-subnet
 * overrides, and a list of user names with password hashes. Write creates the root element with a
 * FileVersion attribute and passes the same XmlWriter to three section writers in a fixed order.
 * Read first checks the root name, namespace and version on a plain load. It then reloads the file
 * against a schema the class builds in memory and fills the caller's objects section by section. A
 * missing file is created from the caller's current values instead of being read.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Schema;
using System.Collections.Generic;
using BRATEVEL.BTD200.Common;
using System.Globalization;

namespace BRATEVEL.XMLServerSettings
{
    /// <summary>
    /// Holds only the folder path, and each read and write rebuilds the full file path from it, so
    /// one instance always targets the same file name in that folder.
    /// </summary>
    class XMLServerSettings
    {
        string _xMLFileFolderPath;
        /// <summary>
        /// Fixed file name that XMLFilePath joins to the folder, so every instance pointed at the
        /// same folder shares one file.
        /// </summary>
        const string serverXMLFileName = "Lightning Works Server Settings.xml";

        /// <summary>
        /// Namespace of the root element and, through the default xmlns declaration, of each child
        /// element; ReadSettingsXMLFileVersion rejects a root in any other namespace, and the
        /// generated schema uses this as its targetNamespace.
        /// </summary>
        const string bratevelNameSpace = "http://www.vendor.example/LWServerSettings";
        const string rootNodeName = "LWServerSettings";

        /// <summary>
        /// Prefix bound to the XML Schema namespace when the schema is generated; the literal "xs:"
        /// type strings written elsewhere depend on this prefix staying the same.
        /// </summary>
        const string schemaTypePrefix = "xs";
        const string schemaNameSpace = "http://www.w3.org/2001/XMLSchema";
        public XMLServerSettings(string xMLFileFolderPath)
        {
            _xMLFileFolderPath = xMLFileFolderPath;
        }

        /// <summary>
        /// Static so callers can locate the file without an instance; Path.Combine inserts the
        /// directory separator when the folder path lacks one.
        /// </summary>
        public static string XMLFilePath(string xMLFileFolderPath)
        {
            return Path.Combine(xMLFileFolderPath, serverXMLFileName);
        }

        /// <summary>
        /// Overwrites the file with the three sections in the order the generated schema's sequence
        /// expects: ClientSetParams, Network, Users. The version written here must be one that
        /// FileVersionType lists, or the file fails validation when it is read back.
        /// </summary>
        public void Write(ClientSetParams clientSetParams, NetworkSettings networkSettings, List<User> users)
        {
            string fileVersion = "1.0";
            string filePath = XMLServerSettings.XMLFilePath(_xMLFileFolderPath);

            System.Xml.XmlWriterSettings settings = new System.Xml.XmlWriterSettings();
            settings.Indent = true;
            settings.IndentChars = "  ";
           
              // Disposing the writer flushes the output and closes the file.
              using (XmlWriter writer = XmlWriter.Create(filePath, settings))
                {
                    writer.WriteStartElement(rootNodeName, bratevelNameSpace);
                    writer.WriteAttributeString("FileVersion", fileVersion);
                    // Child elements are later written without a namespace, so they inherit this
                    // default namespace, which the schema requires because elementFormDefault is
                    // qualified.
                    writer.WriteAttributeString("xmlns", bratevelNameSpace);

                    WriteClientSetParams(writer, clientSetParams);
                    WriteNetworkParams(writer, networkSettings);
                    WriteUsers(writer, users);

                    writer.WriteEndElement();
                }
        }

        /// <summary>
        /// XmlConvert writes the doubles in the culture-independent XML form, so the file reads
        /// back the same on any locale; the hash string is written as given.
        /// </summary>
        public void WriteClientSetParams(XmlWriter writer, ClientSetParams clientSetParams)
        {
            writer.WriteStartElement("ClientSetParams");

            writer.WriteStartElement("BTDPosition");
            writer.WriteElementString("Latitude", XmlConvert.ToString(clientSetParams.latitude));
            writer.WriteElementString("Longitude", XmlConvert.ToString(clientSetParams.longitude));
            writer.WriteEndElement(); // End "BTDPosition"

            writer.WriteElementString("AdminPasswordHash", clientSetParams.AdminPasswordHash);

            writer.WriteEndElement();  // End "ClientSetParams"
        }

        /// <summary>
        /// Global ports and flags come first, then one Subnet element per selected subnet. Each
        /// per-subnet value is written only when its override flag is set, and the reader turns the
        /// presence of that element back into the flag.
        /// </summary>
        public void WriteNetworkParams(XmlWriter writer, NetworkSettings networkSettings)
        {
            writer.WriteStartElement("Network");

            writer.WriteElementString("AutoChooseSubnet", XmlConvert.ToString(networkSettings.AutoChooseSubnet));
            writer.WriteElementString("UseAllSubnets", XmlConvert.ToString(networkSettings.UseAllSubnets));
            writer.WriteElementString("BroadcastPort", XmlConvert.ToString(networkSettings.BroadcastPort));
            writer.WriteElementString("ConnectionPort", XmlConvert.ToString(networkSettings.ConnectionPort));
            writer.WriteElementString("NoBroadcasts", XmlConvert.ToString(networkSettings.NoBroadcasts));

            writer.WriteStartElement("Subnets");

            for (int i = 0; i < networkSettings.UserSelectedSubnets.Count; i++)
            {
                Subnet subnet = networkSettings.UserSelectedSubnets[i];
                writer.WriteStartElement("Subnet");
                writer.WriteElementString("IPAddress", subnet.IPAddress.ToString());

                // The optional elements must stay in the order BroadcastPort, ConnectionPort,
                // NoBroadcast, because the schema declares them in a sequence.
                if (subnet.OverrideDefaultBroadcastPort)
                {
                    writer.WriteElementString("BroadcastPort", XmlConvert.ToString(subnet.BroadcastPort));
                }
                if (subnet.OverrideDefaultConnectionPort)
                {
                    writer.WriteElementString("ConnectionPort", XmlConvert.ToString(subnet.ConnectionPort));
                }
                if (subnet.OverrideDefaultNoBroadcast)
                {
                    writer.WriteElementString("NoBroadcast", XmlConvert.ToString(subnet.NoBroadcast));
                }

                writer.WriteEndElement(); // End "Subnet"
            }

            writer.WriteEndElement(); // End "Subnets"

            writer.WriteEndElement(); // End "Network"
        }

        /// <summary>
        /// Writes one User element per list entry; an empty list still produces an empty Users
        /// element, which the schema accepts because User has minOccurs 0.
        /// </summary>
        public void WriteUsers(XmlWriter writer, List<User> users)
        {
            writer.WriteStartElement("Users");

            for (int i = 0; i < users.Count; i++)
            {
                User user = users[i];
                writer.WriteStartElement("User");
                writer.WriteElementString("UserName", user.UserName);
                writer.WriteElementString("PasswordHash", user.PasswordHash);
                writer.WriteEndElement(); // End "User"
            }

            writer.WriteEndElement(); // End "Users"
        }

        /// <summary>
        /// The objects are passed by ref, so field assignments reach the caller's variables even if
        /// the types are value types. When the file is missing, the current values are written out
        /// as a new file, the flag is set and nothing is read, so the caller keeps its values.
        /// </summary>
        public void Read(ref ClientSetParams clientSetParams, ref NetworkSettings networkSettings, ref List<User> users, out bool xMLFileMissing)
        {

            string filePath = XMLFilePath(_xMLFileFolderPath);

            if (!File.Exists(filePath))
            {
                Write(clientSetParams, networkSettings, users);
                xMLFileMissing = true;
                return;
            }

            xMLFileMissing = false;

            // The root element is checked first, so any failure there throws before the schema is
            // generated.
            string fileVersion = ReadSettingsXMLFileVersion(filePath);

            double newValue;
            // Parsed with the invariant culture so that "1.0" means one on any locale; a
            // non-numeric version throws here.
            if (!double.TryParse(fileVersion, NumberStyles.Float | NumberStyles.AllowThousands, System.Globalization.CultureInfo.InvariantCulture.NumberFormat, out newValue)) 
            {
               throw new ArgumentException("Server settings invalid value", "FileVersion");
            }

            // Truncation keeps only the whole number, so any value from 1 up to just below 2
            // selects the version 1 reader. The schema used there admits only the exact text "1.0"
            // for the attribute.
            if ((int)newValue == 1)
            {
                ReadSettingsXMLVersion1(filePath, ref clientSetParams, ref networkSettings, ref users);
            }
            else
            {
                throw new ArgumentException("Server settings invalid value", "FileVersion");
            }

        }

        /// <summary>
        /// Loads the file without validation only to check the root element's qualified name, its
        /// namespace and the presence of FileVersion, and returns the attribute text unparsed. Name
        /// includes any prefix, so a prefixed root is rejected even when its namespace is correct.
        /// </summary>
        public string ReadSettingsXMLFileVersion(string filePath)
        {
            System.Xml.XmlDocument settingsDocument = new XmlDocument();
            using (XmlReader reader = XmlReader.Create(filePath))
            {
                settingsDocument.Load(reader);
            }

            // Check document is the right type.
            if (settingsDocument.DocumentElement.Name != rootNodeName)
            {
                throw new ArgumentException("Server settings invalid value", rootNodeName);
            }

            if(settingsDocument.DocumentElement.NamespaceURI != bratevelNameSpace)
            {
                throw new ArgumentException("Server settings invalid value", "LWServerSettings Name Space");
            }

            XmlAttribute file_version = settingsDocument.DocumentElement.GetAttributeNode("FileVersion");

            if (file_version == null)
            {
                throw new ArgumentException("Server settings invalid value", "FileVersion");
            }

            return file_version.InnerText;
        }


        /// <summary>
        /// The handler registered below turns both validation errors and warnings into exceptions.
        /// A Load that succeeds therefore means the document matched the generated schema, which
        /// makes required every element read below that is not null-checked.
        /// </summary>
        public void ReadSettingsXMLVersion1(string filePath,
                        ref ClientSetParams clientSetParams,
                        ref NetworkSettings networkSettings, 
                        ref List<User> users)
        {

            XmlReaderSettings settings = new XmlReaderSettings();
            XmlSchema schema;
            // Schema generation failures are wrapped so the caller can see where the failure
            // happened; the cause is kept as the inner exception.
            try
            {
                schema = GetSchema();
            }
            catch (Exception e)
            {
                throw new Exception("Error getting settings schema:", e);
            }

            settings.Schemas.Add(schema);
            settings.ValidationEventHandler += new System.Xml.Schema.ValidationEventHandler(settings_ValidationEventHandler);
            // Without this flag, warnings such as elements from a namespace that has no schema
            // would not reach the handler.
            settings.ValidationFlags |= XmlSchemaValidationFlags.ReportValidationWarnings;


            settings.ValidationType = ValidationType.Schema;

            XmlDocument settingsDocument = new XmlDocument();
            using (XmlReader reader = XmlReader.Create(filePath, settings))
            {
                settingsDocument.Load(reader);
            }

            // The three sections are found by element name on the root, and each reader writes
            // into the caller's objects through its ref parameter.
            XmlNode lWServerSettingsNode = settingsDocument.DocumentElement;

            // Read Client Params
            ReadClientSetParamsXMLVersion1(lWServerSettingsNode["ClientSetParams"], ref clientSetParams);

            // Read Network Params
            ReadNetworkParamsXMLVersion1(lWServerSettingsNode["Network"], ref networkSettings);

            // Read Users
            ReadUsersXMLVersion1(lWServerSettingsNode["Users"], ref users);

        }

        /// <summary>
        /// Parses with XmlConvert so the culture-independent text written by WriteClientSetParams
        /// comes back as the same values.
        /// </summary>
        void ReadClientSetParamsXMLVersion1(XmlNode clientSetParamsNode, ref ClientSetParams clientSetParams)
        {
            XmlNode btdPositionNode = clientSetParamsNode["BTDPosition"];

            clientSetParams.latitude = XmlConvert.ToDouble(btdPositionNode["Latitude"].InnerText);
            clientSetParams.longitude = XmlConvert.ToDouble(btdPositionNode["Longitude"].InnerText);

            clientSetParams.AdminPasswordHash = clientSetParamsNode["AdminPasswordHash"].InnerText;
        }

        /// <summary>
        /// Scalar network values overwrite the caller's fields, but subnets are appended to
        /// UserSelectedSubnets, so entries already there stay ahead of the ones read here. Ports
        /// are typed xs:integer in the schema, which allows values outside the Int32 range; such
        /// values make ToInt32 throw OverflowException.
        /// </summary>
        void ReadNetworkParamsXMLVersion1(XmlNode networkNode, ref NetworkSettings networkSettings)
        {
            networkSettings.AutoChooseSubnet = XmlConvert.ToBoolean(networkNode["AutoChooseSubnet"].InnerText);
            networkSettings.UseAllSubnets = XmlConvert.ToBoolean(networkNode["UseAllSubnets"].InnerText);
            networkSettings.BroadcastPort = XmlConvert.ToInt32(networkNode["BroadcastPort"].InnerText);
            networkSettings.ConnectionPort = XmlConvert.ToInt32(networkNode["ConnectionPort"].InnerText);
            networkSettings.NoBroadcasts = XmlConvert.ToBoolean(networkNode["NoBroadcasts"].InnerText);

            XmlNode subnetsNode = networkNode["Subnets"];

            // Get all user selected subnets
            for (int i = 0; i < subnetsNode.ChildNodes.Count; i++ )
            {
                XmlNode subnetsSubNode = subnetsNode.ChildNodes[i];

                // Skips child nodes that are not Subnet elements, such as comments, which
                // ChildNodes also lists.
                if (subnetsSubNode.Name != "Subnet")
                {
                    continue;
                }

                Subnet subnet = new Subnet();

                System.Net.IPAddress iPAddress;

                // Read required settings
                var ipAddress = subnetsSubNode["IPAddress"].InnerText;

                // The schema types the address only as a string, so text that cannot be parsed is
                // caught here and reported as an ArgumentException.
                if (!System.Net.IPAddress.TryParse(ipAddress, out iPAddress))
                {
                    throw new ArgumentException("Error reading settings", "Subnet IPAddress");
                }
                subnet.IPAddress = iPAddress;

                // Read optional settings
                if (subnetsSubNode["BroadcastPort"] != null)
                {
                    // The element's presence is what sets the override flag; when it is absent,
                    // the flag and the value keep whatever a new Subnet starts with.
                    subnet.OverrideDefaultBroadcastPort = true;
                    subnet.BroadcastPort = XmlConvert.ToInt32(subnetsSubNode["BroadcastPort"].InnerText);
                }
                if (subnetsSubNode["ConnectionPort"] != null)
                {
                    subnet.OverrideDefaultConnectionPort = true;
                    subnet.ConnectionPort = XmlConvert.ToInt32(subnetsSubNode["ConnectionPort"].InnerText);
                }
                if (subnetsSubNode["NoBroadcast"] != null)
                {
                    subnet.OverrideDefaultNoBroadcast = true;
                    subnet.NoBroadcast = XmlConvert.ToBoolean(subnetsSubNode["NoBroadcast"].InnerText);
                }

                networkSettings.UserSelectedSubnets.Add(subnet);

            }
        }

        /// <summary>
        /// Appends one User per User element to the caller's list without clearing it, so reading
        /// twice into the same list adds the entries again; non-User child nodes such as comments
        /// are skipped.
        /// </summary>
        void ReadUsersXMLVersion1(XmlNode usersNode, ref List<User> users)
        {
            // All users
            for (int i = 0; i < usersNode.ChildNodes.Count; i++)
            {
                XmlNode usersSubNode = usersNode.ChildNodes[i];

                if (usersSubNode.Name != "User")
                {
                    continue;
                }

                User user = new User();
                user.UserName = usersSubNode["UserName"].InnerText;
                user.PasswordHash = usersSubNode["PasswordHash"].InnerText;

                users.Add(user);

            }
        }


        /// <summary>
        /// Writes the schema XML into a memory stream, rewinds it and compiles it into a fresh
        /// XmlSchemaSet, returning the schema registered for the settings namespace. The stream
        /// survives the writer's Close because XmlWriter.Create leaves a stream it is given open
        /// unless CloseOutput is set.
        /// </summary>
        XmlSchema GetSchema()
        {
            XmlSchemaSet ss = new XmlSchemaSet();

            XmlSchema ret;
            using (MemoryStream ms = new MemoryStream())
            {
                using (XmlWriter writer = XmlWriter.Create(ms, GetXmlWriterSettings()))
                {
                    generateXMLSchemaWrite(writer);
                }
                ms.Flush();
                // Without the rewind, the reader would start at the end of the stream and find no
                // content.
                ms.Position = 0;
                using (XmlReader read = XmlReader.Create(ms))
                {
                    ret = ss.Add(bratevelNameSpace, read);
                }
            }
            return ret;
        }

        XmlWriterSettings GetXmlWriterSettings()
        {
            return new XmlWriterSettings()
            {
                Indent = true,
                IndentChars = "  "
            };
        }

        /// <summary>
        /// Builds the schema in the shape Write produces: a root element whose complex type is a
        /// sequence of the three sections, followed by the required FileVersion attribute.
        /// Qualified element form puts the nested elements in the target namespace, as the written
        /// file does through its default namespace, and the unqualified attribute form matches
        /// FileVersion being written with no prefix.
        /// </summary>
        void generateXMLSchemaWrite(XmlWriter writer)
        {
            writer.WriteStartElement(schemaTypePrefix, "schema", schemaNameSpace);

            writer.WriteAttributeString("attributeFormDefault", "unqualified");
            writer.WriteAttributeString("elementFormDefault", "qualified");
            writer.WriteAttributeString("targetNamespace", bratevelNameSpace);
            writer.WriteAttributeString("xmlns", bratevelNameSpace); // Use the target namespace as default.

            generateXMLSchemaWriteFileVersionType(writer);

            // A null namespace makes the writer resolve the xs prefix from the declaration on the
            // schema element.
            writer.WriteStartElement(schemaTypePrefix, "element", null);
            writer.WriteAttributeString("name", rootNodeName);

            writer.WriteStartElement(schemaTypePrefix, "complexType", null);

            writer.WriteStartElement(schemaTypePrefix, "sequence", null);

            generateXMLSchemaWriteClientSetParams(writer);
            generateXMLSchemaWriteNetworkParams(writer);
            generateXMLSchemaWriteUsers(writer);


            writer.WriteEndElement(); // End "sequence"
            // XML Schema requires attribute declarations to follow the content model inside a
            // complexType, so the attribute is written after the sequence closes.
            generateXMLSchemaWriteFileVersion(writer);


            writer.WriteEndElement(); // End "complexType"

            writer.WriteEndElement(); // End "element"

            writer.WriteEndElement(); // End "schema"
            writer.Close();
        }

        /// <summary>
        /// Named simple type that restricts the version text to the single value "1.0", so any
        /// other string fails validation even if Read's numeric check passed.
        /// </summary>
        void generateXMLSchemaWriteFileVersionType(XmlWriter writer)
        {
            writer.WriteStartElement(schemaTypePrefix, "simpleType", null);
            writer.WriteAttributeString("name", "FileVersionType");

            writer.WriteStartElement(schemaTypePrefix, "restriction", null);
            writer.WriteAttributeString("base", "xs:string");

            writer.WriteStartElement(schemaTypePrefix, "enumeration", null);
            writer.WriteAttributeString("value", "1.0");
            writer.WriteEndElement(); // End "enumeration"

            writer.WriteEndElement(); // End "restriction"

            writer.WriteEndElement(); // End "simpleType"
        }

        /// <summary>
        /// Leaving out minOccurs and maxOccurs keeps both at the XML Schema default of 1, so the
        /// element is required and appears once.
        /// </summary>
        void WriteSimpleElementSchema(XmlWriter writer, string elementName, string elementType)
        {
            writer.WriteStartElement(schemaTypePrefix, "element", null);
            writer.WriteAttributeString("name", elementName);
            writer.WriteAttributeString("type", "xs:" + elementType);
            writer.WriteEndElement();
        }

        /// <summary>
        /// Used with 0 for the optional per-subnet elements; maxOccurs keeps its default of 1.
        /// </summary>
        void WriteSimpleElementSchema(XmlWriter writer, string elementName, string elementType, int minOccurs)
        {
            writer.WriteStartElement(schemaTypePrefix, "element", null);
            writer.WriteAttributeString("name", elementName);
            writer.WriteAttributeString("type", "xs:" + elementType);
            writer.WriteAttributeString("minOccurs", XmlConvert.ToString(minOccurs));
            writer.WriteEndElement();
        }
        void WriteSimpleElementSchema(XmlWriter writer, string elementName, string elementType, int minOccurs, int maxOccurs)
        {
            writer.WriteStartElement(schemaTypePrefix, "element", null);
            writer.WriteAttributeString("name", elementName);
            writer.WriteAttributeString("type", "xs:" + elementType);
            writer.WriteAttributeString("minOccurs", XmlConvert.ToString(minOccurs));
            writer.WriteAttributeString("maxOccurs", XmlConvert.ToString(maxOccurs));
            writer.WriteEndElement();
        }

        void generateXMLSchemaWriteFileVersion(XmlWriter writer)
        {
            writer.WriteStartElement(schemaTypePrefix, "attribute", null);
            writer.WriteAttributeString("name", "FileVersion");

            // The unprefixed type name resolves, through the default namespace declared on the
            // schema root, to the target namespace where FileVersionType is defined.
            writer.WriteAttributeString("type", "FileVersionType");
            writer.WriteAttributeString("use", "required");

            writer.WriteEndElement(); // End "attribute"
        }

        void generateXMLSchemaWriteClientSetParams(XmlWriter writer)
        {
            writer.WriteStartElement(schemaTypePrefix, "element", null);
            writer.WriteAttributeString("name", "ClientSetParams");
            writer.WriteStartElement(schemaTypePrefix, "complexType", null);
            writer.WriteStartElement(schemaTypePrefix, "sequence", null);

            writer.WriteStartElement(schemaTypePrefix, "element", null);
            writer.WriteAttributeString("name", "BTDPosition");
            writer.WriteStartElement(schemaTypePrefix, "complexType", null);
            writer.WriteStartElement(schemaTypePrefix, "sequence", null);
            WriteSimpleElementSchema(writer, "Latitude", "double");
            WriteSimpleElementSchema(writer, "Longitude", "double");
            writer.WriteEndElement(); // End "sequence"
            writer.WriteEndElement(); // End "complexType"

            writer.WriteEndElement(); // End "element"

            WriteSimpleElementSchema(writer, "AdminPasswordHash", "string");

            writer.WriteEndElement(); // End "sequence"
            writer.WriteEndElement(); // End "complexType"
            writer.WriteEndElement(); // End "element"
        }

        /// <summary>
        /// Element order here must match WriteNetworkParams, because a sequence rejects elements
        /// that appear out of order.
        /// </summary>
        void generateXMLSchemaWriteNetworkParams(XmlWriter writer)
        {
            writer.WriteStartElement(schemaTypePrefix, "element", null);
            writer.WriteAttributeString("name", "Network");
            writer.WriteStartElement(schemaTypePrefix, "complexType", null);
            writer.WriteStartElement(schemaTypePrefix, "sequence", null);

            WriteSimpleElementSchema(writer, "AutoChooseSubnet", "boolean");
            WriteSimpleElementSchema(writer, "UseAllSubnets", "boolean");
            WriteSimpleElementSchema(writer, "BroadcastPort", "integer");
            WriteSimpleElementSchema(writer, "ConnectionPort", "integer");
            WriteSimpleElementSchema(writer, "NoBroadcasts", "boolean");
          
            generateXMLSchemaWriteNetworkSubnets(writer);

            writer.WriteEndElement(); // End "sequence"
            writer.WriteEndElement(); // End "complexType"
            writer.WriteEndElement(); // End "element"
        }

        /// <summary>
        /// Subnet may be absent or repeat without limit; inside it only IPAddress is required,
        /// which matches the elements WriteNetworkParams writes conditionally.
        /// </summary>
        void generateXMLSchemaWriteNetworkSubnets(XmlWriter writer)
        {
            writer.WriteStartElement(schemaTypePrefix, "element", null);
            writer.WriteAttributeString("name", "Subnets");
            writer.WriteStartElement(schemaTypePrefix, "complexType", null);
            writer.WriteStartElement(schemaTypePrefix, "sequence", null);

            writer.WriteStartElement(schemaTypePrefix, "element", null);
            writer.WriteAttributeString("name", "Subnet");
            writer.WriteAttributeString("minOccurs", "0");
            writer.WriteAttributeString("maxOccurs", "unbounded");

            writer.WriteStartElement(schemaTypePrefix, "complexType", null);
            writer.WriteStartElement(schemaTypePrefix, "sequence", null);
            
            WriteSimpleElementSchema(writer, "IPAddress", "string");
            WriteSimpleElementSchema(writer, "BroadcastPort", "integer", 0);
            WriteSimpleElementSchema(writer, "ConnectionPort", "integer", 0);
            WriteSimpleElementSchema(writer, "NoBroadcast", "boolean", 0);

            writer.WriteEndElement(); // End "sequence"
            writer.WriteEndElement(); // End "complexType"
            writer.WriteEndElement(); // End "element"

            writer.WriteEndElement(); // End "sequence"
            writer.WriteEndElement(); // End "complexType"
            writer.WriteEndElement(); // End "element"
        }

        /// <summary>
        /// User may appear any number of times, including none, and each holds exactly one UserName
        /// followed by one PasswordHash.
        /// </summary>
        void generateXMLSchemaWriteUsers(XmlWriter writer)
        {
            writer.WriteStartElement(schemaTypePrefix, "element", null);
            writer.WriteAttributeString("name", "Users");
            writer.WriteStartElement(schemaTypePrefix, "complexType", null);
            writer.WriteStartElement(schemaTypePrefix, "sequence", null);

            writer.WriteStartElement(schemaTypePrefix, "element", null);
            writer.WriteAttributeString("name", "User");
            writer.WriteAttributeString("minOccurs", "0");
            writer.WriteAttributeString("maxOccurs", "unbounded");

            writer.WriteStartElement(schemaTypePrefix, "complexType", null);
            writer.WriteStartElement(schemaTypePrefix, "sequence", null);

            WriteSimpleElementSchema(writer, "UserName", "string");
            WriteSimpleElementSchema(writer, "PasswordHash", "string");

            writer.WriteEndElement(); // End "sequence"
            writer.WriteEndElement(); // End "complexType"
            writer.WriteEndElement(); // End "element"

            writer.WriteEndElement(); // End "sequence"
            writer.WriteEndElement(); // End "complexType"
            writer.WriteEndElement(); // End "element"
        }

        /// <summary>
        /// Warnings and errors both throw with the same message; the exception leaves through the
        /// validating reader and ends the Load in ReadSettingsXMLVersion1.
        /// </summary>
        private void settings_ValidationEventHandler(object sender, ValidationEventArgs e)
        {
            if (e.Severity == XmlSeverityType.Warning)
            {
                throw new ArgumentException("XML Validation Critical error: " + e.Message);
            }
            else if (e.Severity == XmlSeverityType.Error)
            {
                throw new ArgumentException("XML Validation Critical error: " + e.Message);
            }
        }

    }
}
