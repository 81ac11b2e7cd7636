// Stand-in for the host, AutoCAD Plant 3D: relationship types and relationships of a Plant database, each type a SQLite table.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.ProcessPower.DataObjects
{
    public enum RoleCardinality
    {
        One,
        Many
    }

    public class PnPRoleType
    {
        public PnPRoleType(string name, string description, RoleCardinality cardinality)
        {
            Name = name;
            Description = description;
            Cardinality = cardinality;
        }

        public string Name { get; }

        public string Description { get; }

        public RoleCardinality Cardinality { get; }
    }

    public class PnPRoleTypes : IEnumerable<PnPRoleType>
    {
        private readonly List<PnPRoleType> _roles = new List<PnPRoleType>();

        public int Count => _roles.Count;

        public PnPRoleType this[int index] => _roles[index];

        public PnPRoleType this[string name] => _roles.FirstOrDefault(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));

        public bool Contains(string name) => this[name] != null;

        public void Add(PnPRoleType role) => _roles.Add(role);

        public IEnumerator<PnPRoleType> GetEnumerator() => _roles.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A property of a relationship type: a column of its table other than the roles.</summary>
    public class PnPRelationshipProperty
    {
        public PnPRelationshipProperty(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    /// <summary>The relationship types of a database.</summary>
    public class PnPRelationshipTypes : IEnumerable<PnPRelationshipType>
    {
        private readonly List<PnPRelationshipType> _types = new List<PnPRelationshipType>();

        internal PnPRelationshipTypes(PnPDatabase database)
        {
            Database = database;
        }

        public PnPDatabase Database { get; }

        public int Count => _types.Count;

        public PnPRelationshipType this[string name] => _types.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));

        public bool Contains(string name) => name != null && this[name] != null;

        /// <summary>Creates the relationship type's table: PnPID and one column per role.</summary>
        public void Add(PnPRelationshipType type)
        {
            if (Contains(type.Name) || Database.Tables.Contains(type.Name))
                throw new PnPException(PnPCompletionStatus.InvalidObject, $"'{type.Name}' already exists.");
            var columns = new[] { $"{PnPDatabase.Quote(PnPDatabase.PnPID)} INTEGER PRIMARY KEY" }
                .Concat(type.RoleTypes.Select(r => $"{PnPDatabase.Quote(r.Name)} INTEGER"));
            Database.Execute($"CREATE TABLE {PnPDatabase.Quote(type.Name)} ({string.Join(", ", columns)})");
            Database.Execute($"INSERT INTO {PnPDatabase.Quote(PnPInformationSchema.RELATIONSHIPTYPES)} (Name) VALUES (@p0)", type.Name);
            var position = 0;
            foreach (var role in type.RoleTypes)
                Database.Execute($"INSERT INTO {PnPDatabase.Quote(PnPInformationSchema.ROLETYPES)} (RelationshipType, Name, Description, Cardinality, Position) VALUES (@p0, @p1, @p2, @p3, @p4)",
                    type.Name, role.Name, role.Description, role.Cardinality.ToString(), position++);
            AddLoaded(type);
        }

        /// <summary>Removes the relationship type with its relationships.</summary>
        public bool Remove(PnPRelationshipType type)
        {
            if (type == null || !_types.Contains(type))
                return false;
            Database.Execute($"DROP TABLE IF EXISTS {PnPDatabase.Quote(type.Name)}");
            Database.Execute($"DELETE FROM {PnPDatabase.Quote(PnPInformationSchema.RELATIONSHIPTYPES)} WHERE Name = @p0", type.Name);
            Database.Execute($"DELETE FROM {PnPDatabase.Quote(PnPInformationSchema.ROLETYPES)} WHERE RelationshipType = @p0", type.Name);
            _types.Remove(type);
            type.Database = null;
            return true;
        }

        internal void AddLoaded(PnPRelationshipType type)
        {
            type.Database = Database;
            _types.Add(type);
        }

        public IEnumerator<PnPRelationshipType> GetEnumerator() => _types.ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A relationship type: a SQLite table whose rows (PnPID, one row id per role) are its relationships.</summary>
    public class PnPRelationshipType
    {
        public PnPRelationshipType(string name)
        {
            Name = name;
            Relationships = new PnPRelationships(this);
        }

        public string Name { get; }

        public PnPRoleTypes RoleTypes { get; } = new PnPRoleTypes();

        public PnPDatabase Database { get; internal set; }

        public PnPRelationships Relationships { get; }

        /// <summary>The columns of the type's table other than PnPID and the roles.</summary>
        public IEnumerable<PnPRelationshipProperty> Properties
        {
            get
            {
                var properties = new List<PnPRelationshipProperty>();
                using (var reader = Database.Reader($"PRAGMA table_info({PnPDatabase.Quote(Name)})"))
                    while (reader.Read())
                    {
                        var column = Convert.ToString(reader["name"]);
                        if (column != PnPDatabase.PnPID && !RoleTypes.Contains(column))
                            properties.Add(new PnPRelationshipProperty(column));
                    }
                return properties;
            }
        }

        public bool HasRelationships => Database.Scalar($"SELECT 1 FROM {PnPDatabase.Quote(Name)} LIMIT 1") != null;

        public PnPRelationship[] Select() => SelectWhere(null).ToArray();

        /// <summary>The relationships in which the row plays the role.</summary>
        public PnPRelationship[] GetRelationships(KeyValuePair<string, int> roleAndRowId) =>
            SelectWhere($"{PnPDatabase.Quote(roleAndRowId.Key)} = @p0", roleAndRowId.Value).ToArray();

        /// <summary>The rows in <paramref name="relatedRole"/> of the relationships in which the row plays the given role.</summary>
        public int[] FindRelatedRows(KeyValuePair<string, int> roleAndRowId, string relatedRole) =>
            GetRelationships(roleAndRowId).Select(r => r[relatedRole]).ToArray();

        public PnPRowIdArray FindRelatedRows(string role, PnPRowIdArray rowIds, string relatedRole)
        {
            var result = new PnPRowIdArray();
            if (rowIds == null || rowIds.Count == 0)
                return result;
            foreach (var relationship in SelectWhere($"{PnPDatabase.Quote(role)} IN ({string.Join(",", rowIds)})"))
                if (!result.Contains(relationship[relatedRole]))
                    result.AddLast(relationship[relatedRole]);
            return result;
        }

        /// <summary>A new relationship of this type between the rows; written when added to <see cref="Relationships"/>.</summary>
        public PnPRelationship CreateRelationship(KeyValuePair<string, int>[] rolesAndRowIds)
        {
            var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in rolesAndRowIds)
            {
                if (!RoleTypes.Contains(pair.Key))
                    throw new PnPException(PnPCompletionStatus.InvalidObject, $"'{pair.Key}' is not a role of '{Name}'.");
                values[RoleTypes[pair.Key].Name] = pair.Value;
            }
            return new PnPRelationship(this, 0, values);
        }

        internal List<PnPRelationship> SelectWhere(string condition, params object[] args)
        {
            var result = new List<PnPRelationship>();
            var sql = $"SELECT * FROM {PnPDatabase.Quote(Name)}" + (string.IsNullOrEmpty(condition) ? "" : " WHERE " + condition) + $" ORDER BY {PnPDatabase.Quote(PnPDatabase.PnPID)}";
            using (var reader = Database.Reader(sql, args))
                while (reader.Read())
                {
                    var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    for (var i = 0; i < reader.FieldCount; i++)
                        values[reader.GetName(i)] = reader.GetValue(i);
                    result.Add(new PnPRelationship(this, Convert.ToInt32(values[PnPDatabase.PnPID]), values));
                }
            return result;
        }

        internal IEnumerable<string> ColumnNames() => RoleTypes.Select(r => r.Name).Concat(Properties.Select(p => p.Name));

        public override string ToString() => Name;
    }

    /// <summary>The relationships of a type; adding one writes it.</summary>
    public class PnPRelationships : IEnumerable<PnPRelationship>
    {
        private readonly PnPRelationshipType _type;

        internal PnPRelationships(PnPRelationshipType type)
        {
            _type = type;
        }

        public int Count => _type.Select().Length;

        public void Add(PnPRelationship relationship)
        {
            var database = _type.Database;
            var id = database.NextId();
            database.InsertPhysical(id, _type.Name, relationship.Values);
            database.Journal(id, _type.Name, true);
            relationship.RelationshipId = id;
        }

        public IEnumerator<PnPRelationship> GetEnumerator() => ((IEnumerable<PnPRelationship>)_type.Select()).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>One relationship: the row ids that play its roles.</summary>
    public class PnPRelationship
    {
        internal PnPRelationship(PnPRelationshipType type, int id, Dictionary<string, object> values)
        {
            RelationshipType = type;
            RelationshipId = id;
            Values = values;
            PropertyValues = new PnPRelationshipPropertyValues(this);
        }

        public PnPRelationshipType RelationshipType { get; }

        public int RelationshipId { get; internal set; }

        internal Dictionary<string, object> Values { get; }

        /// <summary>The row id in the role; -1 if the role has none.</summary>
        public int this[string roleName] => Values.TryGetValue(roleName, out var value) && value != null && value != DBNull.Value ? Convert.ToInt32(value) : -1;

        public PnPRelationshipPropertyValues PropertyValues { get; }

        public void Delete()
        {
            var database = RelationshipType.Database;
            if (RelationshipId <= 0 || database.Scalar($"SELECT 1 FROM {PnPDatabase.Quote(RelationshipType.Name)} WHERE {PnPDatabase.Quote(PnPDatabase.PnPID)} = @p0", RelationshipId) == null)
                return;
            database.Journal(RelationshipId, RelationshipType.Name, false);
            database.Execute($"DELETE FROM {PnPDatabase.Quote(RelationshipType.Name)} WHERE {PnPDatabase.Quote(PnPDatabase.PnPID)} = @p0", RelationshipId);
        }
    }

    /// <summary>The property values of a relationship (and, through <see cref="Relationship"/>, its role values).</summary>
    public class PnPRelationshipPropertyValues
    {
        private readonly PnPRelationship _relationship;

        internal PnPRelationshipPropertyValues(PnPRelationship relationship)
        {
            _relationship = relationship;
            Relationship = new PnPRelationshipRoleValues(relationship);
        }

        public PnPRelationshipRoleValues Relationship { get; }

        public object this[string propertyName]
        {
            get => _relationship.Values.TryGetValue(propertyName, out var value) ? value : DBNull.Value;
            set
            {
                _relationship.Values[propertyName] = value;
                if (_relationship.RelationshipId <= 0)
                    return;
                var database = _relationship.RelationshipType.Database;
                database.Journal(_relationship.RelationshipId, _relationship.RelationshipType.Name, false);
                database.Execute($"UPDATE {PnPDatabase.Quote(_relationship.RelationshipType.Name)} SET {PnPDatabase.Quote(propertyName)} = @p0 WHERE {PnPDatabase.Quote(PnPDatabase.PnPID)} = @p1", value, _relationship.RelationshipId);
            }
        }
    }

    public class PnPRelationshipRoleValues
    {
        private readonly PnPRelationship _relationship;

        internal PnPRelationshipRoleValues(PnPRelationship relationship)
        {
            _relationship = relationship;
        }

        public int this[string roleName] => _relationship[roleName];
    }
}
