namespace FenroNor.AcPlantCommon.ACP
{
    /// <summary>
    /// The role an object plays in the relationships asked for. The code names each role under several spellings
    /// (Owner / Main / OwnerRole, Owned / Related / RelatedRole, Any / Both); the names of one role stand for one value.
    /// </summary>
    public enum RelationshipRole
    {
        /// <summary>The object owns the other (it is the relationship's main object).</summary>
        Owner = 0,
        /// <summary>
        /// Aliases share one value, so a switch cannot list both Owner and Main as separate cases.
        /// </summary>
        Main = Owner,
        OwnerRole = Owner,

        /// <summary>The object is owned by the other (it is the relationship's related object).</summary>
        Owned = 1,
        Related = Owned,
        RelatedRole = Owned,

        /// <summary>Either role.</summary>
        Any = 2,
        Both = Any,

        /// <summary>A one-to-one relationship.</summary>
        One = 3
    }
}
