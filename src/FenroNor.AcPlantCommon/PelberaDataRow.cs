using System.Collections.Generic;
using System.Data;

namespace FenroNor.AcPlantCommon
{
    /// <summary>
    /// A row of a data view's table: the plant object it shows.
    /// </summary>
    public class PelberaDataRow : DataRow
    {
        /// <summary>
        /// Column names of the object's own class, each kept once.
        /// </summary>
        private readonly List<string> _objectColumns = new List<string>();

        /// <summary>
        /// Rows come from the table's NewRowFromBuilder, not from calling this directly.
        /// </summary>
        protected internal PelberaDataRow(DataRowBuilder builder)
            : base(builder)
        {
        }

        public PlantObjectId PlantObjectId { get; set; }

        /// <summary>
        /// -1 when no id is set, the same as PlantObjectId.Null's row id.
        /// </summary>
        public int RowId => PlantObjectId == null ? -1 : (int)PlantObjectId.RowId;

        public PlantObjectType PlantObjectType
        {
            get => PlantObjectId?.ObjectType ?? PlantObjectType.NONE;
            // Without an id the value is dropped and the getter keeps returning NONE.
            set
            {
                if (PlantObjectId != null)
                    PlantObjectId.ObjectType = value;
            }
        }

        /// <summary>Marks a column as one of the object's own class (not of a related class).</summary>
        public void AddObjectColumn(string columnName)
        {
            if (!_objectColumns.Contains(columnName))
                _objectColumns.Add(columnName);
        }
    }
}
