using System;
using System.Globalization;
using System.Xml;

namespace BRATEVEL.XMLServerSettings
{
    internal class XMLServerSettingsOld
    {
        public bool Read(string filePath, ref ClientSetParams clientSetParams)
        {
            // Declare variables outside the try block
            XmlNode XMLNode;
            double latitude, longitude;
            string adminPasswordHash;

            // We need to specify that we are using a culture that uses '.' as the decimal seperator when we load the xml, otherwise depending on the users settings the wrong value may be read
            CultureInfo invariantCulture = CultureInfo.InvariantCulture;

            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.XmlResolver = null;
                xmlDoc.Load(filePath);

                if (xmlDoc.DocumentElement.Name != "xml") { return false; }
                if (xmlDoc.DocumentElement.Attributes.Count != 0) { return false; }
                if (xmlDoc.DocumentElement.ChildNodes.Count != 3) { return false; }

                XMLNode = xmlDoc.DocumentElement.ChildNodes[0];
                if (XMLNode.Name != "latitude") { return false; }
                if (XMLNode.Attributes.Count != 0) { return false; }
                if (XMLNode.ChildNodes.Count != 1) { return false; }
                if (!double.TryParse(XMLNode.ChildNodes[0].Value, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands | NumberStyles.AllowExponent, invariantCulture, out latitude))
                    return false;

                XMLNode = xmlDoc.DocumentElement.ChildNodes[1];
                if (XMLNode.Name != "longitude") { return false; }
                if (XMLNode.Attributes.Count != 0) { return false; }
                if (XMLNode.ChildNodes.Count != 1) { return false; }
                if (!double.TryParse(XMLNode.ChildNodes[0].Value, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands | NumberStyles.AllowExponent, invariantCulture, out longitude))
                    return false;

                XMLNode = xmlDoc.DocumentElement.ChildNodes[2];
                if (XMLNode.Name != "adminHash") { return false; }
                if (XMLNode.Attributes.Count != 0) { return false; }
                if (XMLNode.ChildNodes.Count != 1) { return false; }
                adminPasswordHash = XMLNode.ChildNodes[0].Value;
            }
            catch (System.Exception)
            {
                return false;
            }

            // Rewrite the ClientSettingParams with data we actually read. Otherwise we risk changing the values if the read fails halfway through
            clientSetParams.latitude = latitude;
            clientSetParams.longitude = longitude;
            clientSetParams.AdminPasswordHash = adminPasswordHash;

            return true;
        }
    }
}
