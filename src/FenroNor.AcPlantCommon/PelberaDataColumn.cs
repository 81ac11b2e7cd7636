using System;
using System.Data;
using FenroNor.UI;

namespace FenroNor.AcPlantCommon
{
    /// <summary>
    /// A column of a data view's table, with what the grid needs to edit it.
    /// </summary>
    public class PelberaDataColumn : DataColumn
    {
        /// <summary>
        /// The flags stay false and UndecoratedName null.
        /// </summary>
        public PelberaDataColumn(string columnName, Type dataType)
            : base(columnName, dataType)
        {
        }

        /// <param name="columnReadOnly">The column is not of the object's own class (as in the full constructor); the
        /// caller makes it read-only once it has filled it.</param>
        public PelberaDataColumn(string columnName, Type dataType, bool columnReadOnly)
            : base(columnName, dataType)
        {
            // Only the flag is set; DataColumn.ReadOnly stays as it is.
            IsRelatedColumn = columnReadOnly;
        }

        /// <param name="columnName">The column's name.</param>
        /// <param name="dataType">The values' type.</param>
        /// <param name="columnReadOnly">The column belongs to a related class, not the view's primary class.</param>
        /// <param name="isTag">The column holds the object's tag.</param>
        /// <param name="isAcquisition">The column is an acquisition property.</param>
        /// <param name="isExtension">The column is an external extension column.</param>
        /// <param name="undecoratedName">The column's name without its table prefix.</param>
        public PelberaDataColumn(string columnName, Type dataType, bool columnReadOnly, bool isTag, bool isAcquisition, bool isExtension,
            string undecoratedName)
            : base(columnName, dataType)
        {
            IsRelatedColumn = columnReadOnly;
            IsTag = isTag;
            IsAcquisition = isAcquisition;
            IsExtension = isExtension;
            UndecoratedName = undecoratedName;
        }

        /// <summary>
        /// The only flag that can change after construction.
        /// </summary>
        public bool IsRelatedColumn { get; set; }

        public bool IsTag { get; }

        public bool IsAcquisition { get; }

        public bool IsExtension { get; }

        public string UndecoratedName { get; }

        /// <summary>
        /// Null unless set.
        /// </summary>
        public PicklistItemCollection Picklist { get; set; }

        /// <summary>A new column with the same name, type and settings (not in any table).</summary>
        public PelberaDataColumn Clone()
        {
            // Caption, ReadOnly and Picklist are set by hand because the constructor does not take
            // them. Other DataColumn settings, such as DefaultValue, Expression or AllowDBNull,
            // keep their defaults in the clone.
            return new PelberaDataColumn(ColumnName, DataType, IsRelatedColumn, IsTag, IsAcquisition, IsExtension, UndecoratedName)
            {
                Caption = Caption,
                ReadOnly = ReadOnly,
                Picklist = Picklist
            };
        }
    }
}
