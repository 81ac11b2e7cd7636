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

        /// <summary>The objects that own the object (those of the relationships in which it is owned).</summary>
        Relating = 2,
        /// <summary>
        /// Owned shares value 2 with Relating: it selects the objects that own this one, not the
        /// objects it owns.
        /// </summary>
        Owned = Relating,

        /// <summary>The objects the object owns.</summary>
        ChildObject = 3
    }
}
