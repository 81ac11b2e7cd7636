// Stand-in for the host, AutoCAD Plant 3D: rows of a Plant database and lists of row ids.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.ProcessPower.DataObjects
{
    /// <summary>A list of row ids (PnPID values).</summary>
    public class PnPRowIdArray : LinkedList<int>
    {
        public PnPRowIdArray()
        {
        }

        internal PnPRowIdArray(IEnumerable<int> ids)
            : base(ids)
        {
        }
    }

    public abstract class PnPAbstractRow
    {
        public abstract PnPTable Table { get; }

        public abstract object this[string columnName] { get; set; }
    }

    /// <summary>A row of a table.</summary>
    public abstract class PnPTableRow : PnPAbstractRow
    {
    }

    /// <summary>
    /// A row of a class with the values of all its columns. A row from <see cref="PnPTable.NewRow"/> is written when
    /// added to <see cref="PnPTable.Rows"/>; a value set on a row read from the database is written at once.
    /// </summary>
    public class PnPRow : PnPTableRow
    {
        internal PnPRow(PnPTable table)
        {
            Table = table;
            Values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        }

        internal PnPRow(PnPTable table, int rowId, Dictionary<string, object> values)
        {
            Table = table;
            RowId = rowId;
            Values = values;
            IsAttached = true;
        }

        /// <summary>The row's class.</summary>
        public override PnPTable Table { get; }

        public int RowId { get; private set; }

        public Guid RowGuid => this[PnPInformationSchema.PNPBASE_TABLE.PNPGUID] is Guid guid ? guid : Guid.Empty;

        public string ClassName => Table.Name;

        internal Dictionary<string, object> Values { get; private set; }

        internal bool IsAttached { get; private set; }

        public override object this[string columnName]
        {
            get
            {
                var column = Table.AllColumns[columnName] ?? throw new ArgumentException($"'{columnName}' is not a column of '{Table.Name}'.", nameof(columnName));
                if (column.IsExtensionColumn)
                    return Table.Database.XDbReferenceManager.GetExtensionValue(this, column.Name);
                return Values.TryGetValue(column.Name, out var value) ? value : DBNull.Value;
            }
            set
            {
                var column = Table.AllColumns[columnName] ?? throw new ArgumentException($"'{columnName}' is not a column of '{Table.Name}'.", nameof(columnName));
                var converted = PnPDatabase.ToColumnValue(value, column.ColumnType);
                if (IsAttached && !column.IsExtensionColumn)
                    Table.Database.UpdateValue(this, column, converted);
                Values[column.Name] = converted;
            }
        }

        public object this[PnPColumn column]
        {
            get => this[column.Name];
            set => this[column.Name] = value;
        }

        public void SetPropertyValue(string columnName, object value) => this[columnName] = value;

        /// <summary>Values are written as they are set.</summary>
        public void BeginEdit()
        {
        }

        public void EndEdit()
        {
        }

        /// <summary>Deletes the row (and its relationships) from the database.</summary>
        public void Delete()
        {
            if (!IsAttached)
                return;
            if (Table.Database.RowExists(RowId))
                Table.Database.DeleteRow(RowId, Table.Name);
            IsAttached = false;
        }

        internal void Attach(int rowId, Dictionary<string, object> values)
        {
            RowId = rowId;
            Values = values;
            IsAttached = true;
        }

        public override string ToString() => $"{ClassName}({RowId})";
    }
}
