using System;
using System.Collections.Generic;

namespace FenroNor.AcPlantCommon.ACP
{
    /// <summary>
    /// An operation done on a not-placed object: the object, and the properties or the related object concerned.
    /// </summary>
    public class ACPOperationEventArgs : EventArgs
    {
        /// <summary>
        /// In this form PropertyNames and RelatedPlantObjectId stay null.
        /// </summary>
        public ACPOperationEventArgs(ACPOperationType operationType, PlantObjectId plantObjectId)
        {
            OperationType = operationType;
            PlantObjectId = plantObjectId;
        }

        /// <summary>
        /// A single property is passed on as a one-element list.
        /// </summary>
        public ACPOperationEventArgs(ACPOperationType operationType, PlantObjectId plantObjectId, string propertyName)
            : this(operationType, plantObjectId, new List<string> { propertyName })
        {
        }

        public ACPOperationEventArgs(ACPOperationType operationType, PlantObjectId plantObjectId, List<string> propertyNames)
            : this(operationType, plantObjectId)
        {
            PropertyNames = propertyNames;
        }

        /// <summary>
        /// Used for relationship operations; PropertyNames stays null.
        /// </summary>
        public ACPOperationEventArgs(ACPOperationType operationType, PlantObjectId plantObjectId, PlantObjectId relatedPlantObjectId)
            : this(operationType, plantObjectId)
        {
            RelatedPlantObjectId = relatedPlantObjectId;
        }

        public ACPOperationType OperationType { get; }

        public PlantObjectId PlantObjectId { get; }

        /// <summary>The properties changed; null when the operation concerns no property.</summary>
        public List<string> PropertyNames { get; }

        /// <summary>The other object of an added or deleted relationship; null otherwise.</summary>
        public PlantObjectId RelatedPlantObjectId { get; }
    }
}
