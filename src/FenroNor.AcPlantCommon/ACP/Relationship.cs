namespace FenroNor.AcPlantCommon.ACP
{
    /// <summary>
    /// A relationship between two plant objects: its type's name, and the roles its main and related objects play.
    /// </summary>
    public class Relationship
    {
        /// <summary>
        /// Main is the owner side and Related the owned side, as in RelationshipRole. Every member
        /// is set only here.
        /// </summary>
        public Relationship(PlantObjectId mainPlantObjectId, PlantObjectId relatedPlantObjectId, string relationshipName,
            string mainObjectRole, string relatedObjectRole)
        {
            MainPlantObjectId = mainPlantObjectId;
            RelatedPlantObjectId = relatedPlantObjectId;
            RelationshipName = relationshipName;
            MainObjectRole = mainObjectRole;
            RelatedObjectRole = relatedObjectRole;
        }

        /// <summary>
        /// The form PlantDatabase calls for the relationships of the project part's own database; the flag (false there) is not kept.
        /// </summary>
        public Relationship(PlantObjectId mainPlantObjectId, PlantObjectId relatedPlantObjectId, string relationshipName,
            string mainObjectRole, string relatedObjectRole, bool flag)
            : this(mainPlantObjectId, relatedPlantObjectId, relationshipName, mainObjectRole, relatedObjectRole)
        {
        }

        public PlantObjectId MainPlantObjectId { get; }

        public PlantObjectId RelatedPlantObjectId { get; }

        public string RelationshipName { get; }

        public string MainObjectRole { get; }

        public string RelatedObjectRole { get; }
    }
}
