namespace FenroNor.AcPlantCommon.ACP
{
    /// <summary>
    /// Which related objects <see cref="INPOUtils.GetRelationships"/> returns for an object of the XML cache.
    /// </summary>
    public enum RelationshipGetRole
    {
        /// <summary>The objects related either way.</summary>
        Any = 0,

        /// <summary>The objects of a one-to-one relationship.</summary>
        One = 1,

        /// <summary>The objects that own the object.</summary>
        Relating = 2,

        /// <summary>The objects the object owns.</summary>
        ChildObject = 3,
        Owned = ChildObject
    }
}
