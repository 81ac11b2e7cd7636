global using PelberaDataTable = FenroNor.AutoCadMgd.AcUtils.PelberaDataTable;

using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using FenroNor.AcPlantCommon;

namespace FenroNor.AutoCadMgd.AcUtils
{
    /// <summary>
    /// A data view's table: one <see cref="PelberaDataRow"/> per plant object.
    /// </summary>
    public class PelberaDataTable : DataTable
    {
        public PelberaDataTable(string tableName)
            : base(tableName)
        {
        }

        /// <summary>Starts filling the table: notifications, indexes and constraints wait until <see cref="EndPopulatingTable"/>.</summary>
        public void BeginPopulatingTable()
        {
            BeginLoadData();
        }

        public void EndPopulatingTable()
        {
            // Constraints are checked again here; a violation throws ConstraintException.
            EndLoadData();
        }

        /// <summary>The plant objects of the table's rows, in row order.</summary>
        public List<PlantObjectId> GetRowObjectIds()
        {
            // Every row is a PelberaDataRow, so Cast does not fail. Rows without an id give null
            // entries, and deleted rows not yet accepted are included.
            return Rows.Cast<PelberaDataRow>().Select(r => r.PlantObjectId).ToList();
        }

        protected override Type GetRowType() => typeof(PelberaDataRow);

        /// <summary>
        /// Together with GetRowType, NewRow and loading make PelberaDataRow rows.
        /// </summary>
        protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => new PelberaDataRow(builder);
    }
}
