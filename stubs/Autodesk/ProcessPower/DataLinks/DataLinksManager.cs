// Stand-in for the host, AutoCAD Plant 3D: the data links of a project part, which tie drawing objects (ObjectId) to rows of its database through its PnPDataLinks table.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.ProcessPower.DataObjects;

namespace Autodesk.ProcessPower.DataLinks
{
    public enum DLStatus
    {
        Success,
        DatabaseNotOpen,
        NotLinked,
        RowNotFound
    }

    public class DLException : Exception
    {
        public DLException(DLStatus errorCode, string message)
            : base(message)
        {
            ErrorCode = errorCode;
        }

        public DLStatus ErrorCode { get; }
    }

    /// <summary>The id of an object in a drawing of the project: the drawing's row id and the object's handle.</summary>
    public struct PpObjectId : IEquatable<PpObjectId>
    {
        public PpObjectId(int dwgId, long handle)
        {
            DwgId = dwgId;
            Handle = handle;
        }

        public static PpObjectId Null => default;

        public int DwgId { get; }

        public long Handle { get; }

        public bool IsNull => Handle == 0;

        public bool Equals(PpObjectId other) => DwgId == other.DwgId && Handle == other.Handle;

        public override bool Equals(object obj) => obj is PpObjectId other && Equals(other);

        public override int GetHashCode() => DwgId ^ Handle.GetHashCode();
    }

    public class PpObjectIdArray : LinkedList<PpObjectId>
    {
    }

    public enum DataLinkAction
    {
        RowDeleting,
        Unlinking,
        RelationshipDeleting
    }

    /// <summary>A relationship named in a data link event.</summary>
    public class DataLinkRelationship
    {
        public DataLinkRelationship(string type, string role1, int rowId1, string role2, int rowId2)
        {
            Type = type;
            Role1 = role1;
            RowId1 = rowId1;
            Role2 = role2;
            RowId2 = rowId2;
        }

        public string Type { get; }
        public string Role1 { get; }
        public int RowId1 { get; }
        public string Role2 { get; }
        public int RowId2 { get; }
    }

    public class DataLinkEventArgs : EventArgs
    {
        public DataLinkEventArgs(DataLinkAction action, int rowId, DataLinkRelationship relationship = null)
        {
            Action = action;
            RowId = rowId;
            Relationship = relationship;
        }

        public DataLinkAction Action { get; }

        public int RowId { get; }

        public DataLinkRelationship Relationship { get; }
    }

    /// <summary>
    /// The data links of a project part: a PnPDataLinks row (RowId, DwgId, RowClassName, DwgHandleLow,
    /// DwgHandleHigh, DwgSubIndex) ties an object of a drawing (DwgId = the drawing's PnPDrawings row) to a row.
    /// The drawings open in this session are those whose objects were linked here.
    /// </summary>
    public class DataLinksManager
    {
        private const string DataLinksTable = "PnPDataLinks";
        private const string DrawingsTable = "PnPDrawings";
        private readonly Func<PnPDatabase> _openDatabase;
        private readonly Dictionary<int, Database> _openDrawings = new Dictionary<int, Database>();
        private PnPDatabase _database;

        internal DataLinksManager(Func<PnPDatabase> openDatabase)
        {
            _openDatabase = openDatabase;
        }

        public event EventHandler<DataLinkEventArgs> DataLinkOperationOccurred;

        public PnPDatabase GetPnPDatabase() => _database ??= _openDatabase();

        /// <summary>The schema is written as it changes.</summary>
        public void AcceptMetadataChanges() => GetPnPDatabase().AcceptSchemaChanges();

        /// <summary>
        /// Stand-in only (nothing in the library makes links; Plant makes them when objects are placed): links a
        /// drawing object to a row. The object's drawing becomes the open drawing of <paramref name="dwgId"/>
        /// (its PnPDrawings row id).
        /// </summary>
        public void LinkObject(ObjectId objectId, int rowId, int dwgId)
        {
            var db = GetPnPDatabase();
            _openDrawings[dwgId] = objectId.Database;
            var row = db.Tables[DataLinksTable].NewRow();
            row["RowId"] = rowId;
            row["DwgId"] = dwgId;
            row["RowClassName"] = db.GetRowTableName(rowId);
            row["DwgHandleLow"] = (int)(objectId.HandleValue & 0xFFFFFFFF);
            row["DwgHandleHigh"] = (int)(objectId.HandleValue >> 32);
            row["DwgSubIndex"] = 0;
            db.Tables[DataLinksTable].Rows.Add(row);
            Accept(row.RowId);
        }

        /// <summary>
        /// Stand-in only (Plant removes rows this way, e.g. in its AUDITPROJECT command): removes a row with its
        /// links and relationships, telling <see cref="DataLinkOperationOccurred"/> of each before it goes.
        /// </summary>
        public void RemoveRow(int rowId)
        {
            var db = GetPnPDatabase();
            var removed = new PnPRowIdArray();
            var links = LinkRows($"RowId = {rowId}");
            if (links.Length > 0)
                DataLinkOperationOccurred?.Invoke(this, new DataLinkEventArgs(DataLinkAction.Unlinking, rowId));
            foreach (var relationship in db.SelectRowRelationships(rowId))
            {
                var roles = relationship.RelationshipType.RoleTypes;
                DataLinkOperationOccurred?.Invoke(this, new DataLinkEventArgs(DataLinkAction.RelationshipDeleting, rowId,
                    new DataLinkRelationship(relationship.RelationshipType.Name, roles[0].Name, relationship[roles[0].Name], roles[1].Name, relationship[roles[1].Name])));
                relationship.Delete();
                removed.AddLast(relationship.RelationshipId);
            }
            DataLinkOperationOccurred?.Invoke(this, new DataLinkEventArgs(DataLinkAction.RowDeleting, rowId));
            foreach (var link in links)
            {
                link.Delete();
                removed.AddLast(link.RowId);
            }
            db.GetRow(rowId)?.Delete();
            removed.AddLast(rowId);
            db.AcceptChanges(removed);
        }

        #region Drawings

        /// <summary>The PnPDrawings row id of the drawing with the GUID; -1 if none.</summary>
        public int GetDrawingId(string dwgGuid)
        {
            var row = GetPnPDatabase().Tables[DrawingsTable].Select("PnPDrawingGuid = " + PnPDatabase.ToSQLLiteral(dwgGuid)).FirstOrDefault();
            return row?.RowId ?? -1;
        }

        /// <summary>The PnPDrawings row id of an open drawing; -1 if it is not a drawing of this part.</summary>
        public int GetDrawingId(Database database)
        {
            foreach (var pair in _openDrawings)
                if (ReferenceEquals(pair.Value, database))
                    return pair.Key;
            return -1;
        }

        public string GetDrawingGuid(int dwgId) => GetPnPDatabase().GetRow(dwgId)?["PnPDrawingGuid"] as string;

        /// <summary>The open drawing of a drawing row; throws <see cref="DLException"/> (DatabaseNotOpen) when it is not open.</summary>
        public Database GetDrawing(int dwgId) =>
            _openDrawings.TryGetValue(dwgId, out var database) ? database : throw new DLException(DLStatus.DatabaseNotOpen, $"The drawing {dwgId} is not open.");

        #endregion

        #region Objects and rows

        public int FindAcPpRowId(ObjectId objectId) => FindAcPpRowId(new PpObjectId(GetDrawingId(objectId.Database), objectId.HandleValue));

        public int FindAcPpRowId(PpObjectId ppObjectId)
        {
            var link = LinkRows($"DwgId = {ppObjectId.DwgId} AND DwgHandleLow = {(int)(ppObjectId.Handle & 0xFFFFFFFF)} AND DwgHandleHigh = {(int)(ppObjectId.Handle >> 32)}").FirstOrDefault();
            return link == null ? throw new DLException(DLStatus.NotLinked, "The object is not linked to a row.") : Convert.ToInt32(link["RowId"]);
        }

        public PpObjectIdArray FindAcPpObjectIds(int rowId)
        {
            var ids = new PpObjectIdArray();
            foreach (var link in LinkRows($"RowId = {rowId}"))
                ids.AddLast(new PpObjectId(Convert.ToInt32(link["DwgId"]), ((long)Convert.ToInt32(link["DwgHandleHigh"]) << 32) | (uint)Convert.ToInt32(link["DwgHandleLow"])));
            return ids;
        }

        public ObjectId MakeAcDbObjectId(PpObjectId ppObjectId) => MakeAcDbObjectId(ppObjectId, GetDrawing(ppObjectId.DwgId));

        public ObjectId MakeAcDbObjectId(PpObjectId ppObjectId, Database database) => ppObjectId.IsNull ? ObjectId.Null : new ObjectId(database, ppObjectId.Handle);

        public string GetObjectClassname(int rowId) =>
            GetPnPDatabase().GetRowTableName(rowId) ?? throw new DLException(DLStatus.RowNotFound, $"There is no row {rowId}.");

        public string GetObjectClassname(ObjectId objectId) => GetObjectClassname(FindAcPpRowId(objectId));

        /// <summary>The values of the row's properties as strings (empty for no value).</summary>
        public StringCollection GetProperties(int rowId, StringCollection propertyNames, bool throwIfMissing)
        {
            var row = GetPnPDatabase().GetRow(rowId) ?? throw new DLException(DLStatus.RowNotFound, $"There is no row {rowId}.");
            var values = new StringCollection();
            foreach (string name in propertyNames)
            {
                if (!row.Table.AllColumns.Contains(name))
                {
                    if (throwIfMissing)
                        throw new ArgumentException($"'{name}' is not a property of '{row.ClassName}'.");
                    values.Add(string.Empty);
                    continue;
                }
                values.Add(Convert.ToString(row[name] == DBNull.Value ? string.Empty : row[name], CultureInfo.InvariantCulture));
            }
            return values;
        }

        public void SetProperties(ObjectId objectId, StringCollection propertyNames, StringCollection values) => SetProperties(FindAcPpRowId(objectId), propertyNames, values);

        public void SetProperties(int rowId, StringCollection propertyNames, StringCollection values)
        {
            var row = GetPnPDatabase().GetRow(rowId) ?? throw new DLException(DLStatus.RowNotFound, $"There is no row {rowId}.");
            for (var i = 0; i < propertyNames.Count; i++)
                row[propertyNames[i]] = values[i];
            Accept(rowId);
        }

        #endregion

        #region Relationships

        /// <summary>The rows in <paramref name="role2"/> of the relationships of the type in which the row plays <paramref name="role1"/>.</summary>
        public PnPRowIdArray GetRelatedRowIds(string relationshipType, string role1, int rowId, string role2)
        {
            var types = GetPnPDatabase().RelationshipTypes;
            if (!types.Contains(relationshipType))
                return new PnPRowIdArray();
            var ids = new PnPRowIdArray();
            ids.AddLast(rowId);
            return types[relationshipType].FindRelatedRows(role1, ids, role2);
        }

        public void Relate(string relationshipType, string role1, int rowId1, string role2, int rowId2)
        {
            var type = GetPnPDatabase().RelationshipTypes[relationshipType] ?? throw new DLException(DLStatus.RowNotFound, $"There is no relationship type '{relationshipType}'.");
            var relationship = type.CreateRelationship(new[] { new KeyValuePair<string, int>(role1, rowId1), new KeyValuePair<string, int>(role2, rowId2) });
            type.Relationships.Add(relationship);
            Accept(relationship.RelationshipId);
        }

        public void Unrelate(string relationshipType, string role1, int rowId1, string role2, int rowId2)
        {
            var type = GetPnPDatabase().RelationshipTypes[relationshipType];
            if (type == null)
                return;
            foreach (var relationship in type.GetRelationships(new KeyValuePair<string, int>(role1, rowId1)).Where(r => r[role2] == rowId2))
            {
                DataLinkOperationOccurred?.Invoke(this, new DataLinkEventArgs(DataLinkAction.RelationshipDeleting, rowId1, new DataLinkRelationship(relationshipType, role1, rowId1, role2, rowId2)));
                relationship.Delete();
                Accept(relationship.RelationshipId);
            }
        }

        #endregion

        private PnPRow[] LinkRows(string filter) => GetPnPDatabase().Tables[DataLinksTable].Select(filter);

        private void Accept(int rowId)
        {
            var ids = new PnPRowIdArray();
            ids.AddLast(rowId);
            GetPnPDatabase().AcceptChanges(ids);
        }
    }
}
