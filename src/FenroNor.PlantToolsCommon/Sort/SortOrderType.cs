namespace FenroNor.PlantToolsCommon.Sort
{
    /// <summary>
    /// A column's sort order.
    /// </summary>
    public enum SortOrderType
    {
        /// <summary>
        /// The column takes no part in sorting.
        /// </summary>
        None,
        Ascending,
        Descending
    }
}
