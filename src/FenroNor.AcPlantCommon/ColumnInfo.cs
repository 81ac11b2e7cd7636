using FenroNor.PlantToolsCommon.Sort;

namespace FenroNor.AcPlantCommon
{
    /// <summary>
    /// A column of a data view: the filter its values must pass and its place in the sort.
    /// </summary>
    public class ColumnInfo
    {
        /// <summary>
        /// Plain settable data; nothing here keeps SortIndex values unique across columns.
        /// </summary>
        public string ColumnName { get; set; }

        /// <summary>The SQL condition's tail that the column's values must meet (e.g. "= 'X'"); empty for none.</summary>
        public string Filter { get; set; }

        public SortOrderType SortOrder { get; set; }

        /// <summary>The column's rank in the sort (0 first).</summary>
        public int SortIndex { get; set; }
    }
}
