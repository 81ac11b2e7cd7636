using System.Collections.Generic;

namespace FenroNor.AcPlantCommon.ACP
{
    /// <summary>
    /// The relationship types allowed between not-placed objects.
    /// </summary>
    public interface IACPRelationshipTypes
    {
        bool HasRelationshipTypes { get; }

        List<ACPRelationshipType> RelationshipTypes { get; }

        /// <summary>
        /// The owner class comes first, then the owned class.
        /// </summary>
        bool IsRelationshipTypeDefined(string owner, string owned);
    }
}
