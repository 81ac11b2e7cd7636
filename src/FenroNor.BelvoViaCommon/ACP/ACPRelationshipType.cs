global using ACPRelationshipType = FenroNor.BelvoViaCommon.ACP.ACPRelationshipType;

namespace FenroNor.BelvoViaCommon.ACP
{
    /// <summary>
    /// A relationship type allowed between not-placed objects: the owner class and the owned class (kept in the
    /// project's relationship types file through XmlSerializer).
    /// </summary>
    public class ACPRelationshipType
    {
        public string Owner { get; set; }

        public string Owned { get; set; }
    }
}
