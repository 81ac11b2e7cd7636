using System.IO;
using System.Collections.Generic;
using System.Xml.Serialization;

using FenroNor.BelvoViaCommon.ACP;
using FenroNor.PlantToolsCommon;

namespace FenroNor.BelvoVia.ACP
{
    /// <summary>
    /// XmlSerializer needs a public parameterless constructor, which this class gets implicitly;
    /// adding another constructor without one breaks both ToXml and FromXml.
    /// </summary>
    public class ACPRelationshipTypesTemplate
    {
        private List<ACPRelationshipType> _relationshipTypes;
        public List<ACPRelationshipType> RelationshipTypes
        {
            // Created lazily, so the getter never returns null.
            get { return _relationshipTypes ?? (_relationshipTypes = new List<ACPRelationshipType>()); }
            // A null value becomes an empty list, so the getter can skip its null check.
            set { _relationshipTypes = value ?? new List<ACPRelationshipType>(); }
        }

        public void ToXml(string fileName)
        {
            // Make sure path to fileName exists
            PathHelper.AssurePathExist(Path.GetDirectoryName(fileName));

            // Determine the FileMode
            var fileMode = File.Exists(fileName) ? FileMode.Truncate : FileMode.CreateNew;

            // Open a file stream for writing
            using (var stream = new FileStream(fileName, fileMode, FileAccess.Write))
            {
                // Serialize this object through the XmlSerializer class
                var serializer = new XmlSerializer(GetType());
                serializer.Serialize(stream, this);

                stream.Close();
            }
        }

        public static ACPRelationshipTypesTemplate FromXml(string fileName)
        {
            // Open a file stream for reading
            using (var stream = new FileStream(fileName, FileMode.Open, FileAccess.Read))
            {
                // Serialize from the input stream through the XmlSerializer class
                var serializer = new XmlSerializer(typeof(ACPRelationshipTypesTemplate));
                // Malformed XML makes Deserialize throw InvalidOperationException instead of
                // returning null.
                return serializer.Deserialize(stream) as ACPRelationshipTypesTemplate;
            }
        }
    }
}
