// Stand-in for the host, AutoCAD Plant 3D: queries over a Plant database (table, join and relationship specifications) and their data views, run as SQLite SQL.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Xml.Linq;

namespace Autodesk.ProcessPower.DataObjects
{
    public enum JoinType
    {
        InnerJoin,
        LeftOuterJoin,
        Inner = InnerJoin
    }

    public abstract class PnPQuerySpecification
    {
    }

    /// <summary>The rows of a class (with those of its derived classes), optionally filtered by an SQL condition.</summary>
    public class PnPTableQuerySpecification : PnPQuerySpecification
    {
        public PnPTableQuerySpecification(string tableName)
            : this(tableName, null)
        {
        }

        public PnPTableQuerySpecification(string tableName, string filter)
        {
            TableName = tableName;
            Filter = filter;
        }

        public string TableName { get; }

        public string Filter { get; set; }
    }

    /// <summary>Two specifications joined where the left join columns equal the right ones.</summary>
    public class PnPEqualJoinQuerySpecification : PnPQuerySpecification
    {
        public PnPQuerySpecification LeftQuerySpecification { get; set; }

        public PnPQuerySpecification RightQuerySpecification { get; set; }

        public StringCollection LeftJoinColumns { get; set; } = new StringCollection();

        public StringCollection RightJoinColumns { get; set; } = new StringCollection();

        public JoinType JoinOperation { get; set; } = JoinType.InnerJoin;
    }

    /// <summary>Two specifications joined through relationships: the left rows play the left role, the right rows the right role.</summary>
    public class PnPRelationshipQuerySpecification : PnPQuerySpecification
    {
        public PnPRelationshipQuerySpecification()
        {
        }

        public PnPRelationshipQuerySpecification(StringCollection relationshipTypes, string leftRole, string rightRole,
            PnPQuerySpecification leftQuerySpecification, PnPQuerySpecification rightQuerySpecification)
        {
            RelationshipTypes = relationshipTypes;
            LeftRole = leftRole;
            RightRole = rightRole;
            LeftQuerySpecification = leftQuerySpecification;
            RightQuerySpecification = rightQuerySpecification;
        }

        public StringCollection RelationshipTypes { get; set; } = new StringCollection();

        public string LeftRole { get; set; }

        public string RightRole { get; set; }

        public PnPQuerySpecification LeftQuerySpecification { get; set; }

        public PnPQuerySpecification RightQuerySpecification { get; set; }
    }

    public class PnPSortItem
    {
        public string SortColumn { get; set; }

        public ListSortDirection SortDirection { get; set; } = ListSortDirection.Ascending;
    }

    /// <summary>What a query selects: a specification, the columns ("Column" or "Class.Column"), a filter (SQL condition), grouping and order.</summary>
    public class PnPQueryDefinition
    {
        public PnPQuerySpecification QuerySpecification { get; set; }

        public StringCollection SelectList { get; set; }

        public StringCollection GroupBy { get; set; }

        public List<PnPSortItem> OrderBy { get; set; }

        public string Filter { get; set; }

        /// <summary>
        /// Reads a query (a project's report query file). The stand-in's format: a root element PnPQueryDefinition
        /// holding one specification (Table[@Name, @Filter], EqualJoin[@Operation]{Left, Right, LeftColumn*,
        /// RightColumn*}, Relationship[@LeftRole, @RightRole]{Type*, Left, Right}; Left and Right hold one
        /// specification each) and optionally SelectList{Column*}, GroupBy{Column*}, Filter, OrderBy{Sort[@Column, @Direction]*}.
        /// </summary>
        public static PnPQueryDefinition FromXmlFile(string fileName)
        {
            var root = XDocument.Load(fileName).Root;
            if (root == null || root.Name.LocalName != nameof(PnPQueryDefinition))
                throw new FormatException($"'{fileName}' is not a query definition.");
            StringCollection Columns(string name)
            {
                var element = root.Element(name);
                if (element == null)
                    return null;
                var list = new StringCollection();
                list.AddRange(element.Elements("Column").Select(c => c.Value).ToArray());
                return list;
            }
            return new PnPQueryDefinition
            {
                QuerySpecification = ReadSpecification(root.Elements().First(e => e.Name.LocalName is "Table" or "EqualJoin" or "Relationship")),
                SelectList = Columns("SelectList"),
                GroupBy = Columns("GroupBy"),
                Filter = (string)root.Element("Filter"),
                OrderBy = root.Element("OrderBy")?.Elements("Sort").Select(s => new PnPSortItem
                {
                    SortColumn = (string)s.Attribute("Column"),
                    SortDirection = (string)s.Attribute("Direction") == "Descending" ? ListSortDirection.Descending : ListSortDirection.Ascending
                }).ToList()
            };
        }

        private static PnPQuerySpecification ReadSpecification(XElement element)
        {
            PnPQuerySpecification Side(string name) => ReadSpecification(element.Element(name).Elements().First());
            switch (element.Name.LocalName)
            {
                case "Table":
                    return new PnPTableQuerySpecification((string)element.Attribute("Name"), (string)element.Attribute("Filter"));
                case "EqualJoin":
                    var join = new PnPEqualJoinQuerySpecification
                    {
                        LeftQuerySpecification = Side("Left"),
                        RightQuerySpecification = Side("Right"),
                        JoinOperation = (string)element.Attribute("Operation") == nameof(JoinType.LeftOuterJoin) ? JoinType.LeftOuterJoin : JoinType.InnerJoin
                    };
                    join.LeftJoinColumns.AddRange(element.Elements("LeftColumn").Select(c => c.Value).ToArray());
                    join.RightJoinColumns.AddRange(element.Elements("RightColumn").Select(c => c.Value).ToArray());
                    return join;
                case "Relationship":
                    var types = new StringCollection();
                    types.AddRange(element.Elements("Type").Select(c => c.Value).ToArray());
                    return new PnPRelationshipQuerySpecification(types, (string)element.Attribute("LeftRole"), (string)element.Attribute("RightRole"), Side("Left"), Side("Right"));
                default:
                    throw new FormatException($"'{element.Name.LocalName}' is not a query specification.");
            }
        }
    }

    /// <summary>A query of a database, compiled to one SQLite SELECT.</summary>
    public class PnPQuery : IDisposable
    {
        internal const string RowIdColumn = "__PnPRowId";

        private QuerySql _sql;

        public PnPQuery(PnPDatabase database, PnPQueryDefinition definition)
        {
            Database = database;
            Definition = definition;
        }

        public PnPDatabase Database { get; }

        public PnPQueryDefinition Definition { get; }

        /// <summary>The table of the query's first (leftmost) specification; its PnPID is the row id of each result.</summary>
        public PnPTable PrimaryTable => Sql.Sources[0].Table;

        internal QuerySql Sql => _sql ??= new QuerySql(Database, Definition);

        /// <summary>Checks the query by letting SQLite prepare it; throws if it is not valid.</summary>
        public void Prepare()
        {
            using (var reader = Database.Reader($"SELECT * FROM ({Sql.Text}) LIMIT 0"))
                reader.Read();
        }

        public PnPQueryResults Execute() => new PnPQueryResults(this, Sql.Run(null, null));

        public void Dispose()
        {
        }
    }

    public class PnPQueryResults
    {
        private readonly PnPQuery _query;
        private readonly List<PnPRowView> _rows;
        private int _index = -1;

        internal PnPQueryResults(PnPQuery query, List<PnPRowView> rows)
        {
            _query = query;
            _rows = rows;
        }

        public bool Next() => ++_index < _rows.Count;

        /// <summary>The current result as a row of the primary table carrying every selected column.</summary>
        public PnPRow CurrentRow => new PnPQueryRow(_query.PrimaryTable, _rows[_index]);
    }

    /// <summary>A result of a query seen as a row: reads any selected column.</summary>
    internal class PnPQueryRow : PnPRow
    {
        private readonly PnPRowView _view;

        internal PnPQueryRow(PnPTable table, PnPRowView view)
            : base(table, view.RowId, new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase))
        {
            _view = view;
        }

        public override object this[string columnName]
        {
            get => _view[columnName];
            set => throw new NotSupportedException("A query result cannot be changed.");
        }
    }

    /// <summary>One result of a data view.</summary>
    public class PnPRowView
    {
        private readonly Dictionary<string, object> _values;
        private readonly Dictionary<string, string> _alternates;

        internal PnPRowView(int rowId, Dictionary<string, object> values, Dictionary<string, string> alternates)
        {
            RowId = rowId;
            _values = values;
            _alternates = alternates;
        }

        public int RowId { get; }

        /// <summary>The value of a result column, by its name, "Class.Column" or plain column name.</summary>
        public object this[string columnName]
        {
            get
            {
                if (_values.TryGetValue(columnName, out var value))
                    return value;
                if (_alternates.TryGetValue(columnName, out var name))
                    return _values[name];
                throw new ArgumentException($"'{columnName}' is not a column of the view.", nameof(columnName));
            }
        }

        public bool IsNull(string columnName)
        {
            var value = this[columnName];
            return value == null || value == DBNull.Value;
        }
    }

    /// <summary>The results of a query (or of all rows of a table), read when first used.</summary>
    public class PnPDataView : IDisposable, IEnumerable<PnPRowView>
    {
        private readonly PnPQuery _query;
        private readonly PnPRowIdArray _rowIds;
        private string _filter;
        private List<PnPRowView> _rows;

        public PnPDataView(PnPQuery query)
            : this(query, null, null)
        {
        }

        public PnPDataView(PnPQuery query, string filter)
            : this(query, filter, null)
        {
        }

        /// <summary>The results that pass the filter (an SQL condition on the result columns) and whose row id is one of <paramref name="rowIds"/>.</summary>
        public PnPDataView(PnPQuery query, string filter, PnPRowIdArray rowIds)
        {
            _query = query;
            _filter = filter;
            _rowIds = rowIds;
        }

        public PnPDataView(PnPTable table)
            : this(new PnPQuery(table.Database, new PnPQueryDefinition { QuerySpecification = new PnPTableQuerySpecification(table.Name) }))
        {
        }

        public string Filter
        {
            get => _filter;
            set
            {
                _filter = value;
                _rows = null;
            }
        }

        public int Count => Rows.Count;

        public object this[int index] => Rows[index];

        private List<PnPRowView> Rows => _rows ??= _query.Sql.Run(_filter, _rowIds);

        /// <summary>For each result column: the class of the specification it comes from and the column (named as in the results, its table the one that holds it).</summary>
        public IEnumerable<KeyValuePair<PnPTable, PnPColumn>> DescribeResults() =>
            _query.Sql.Columns.Select(c => new KeyValuePair<PnPTable, PnPColumn>(c.Source.Table, c.Column.Described(c.Name))).ToList();

        public string GetListName(PropertyDescriptor[] listAccessors) => _query.PrimaryTable.Name;

        public IEnumerator<PnPRowView> GetEnumerator() => Rows.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public void Dispose()
        {
            _rows = null;
        }
    }

    /// <summary>Compiles a query definition into SQLite SQL: one FROM item per table specification.</summary>
    internal sealed class QuerySql
    {
        internal sealed class Source
        {
            public string Alias;
            public PnPTable Table;
            public string Sql;
            public string JoinKeyword;
            public List<string> On = new List<string>();
        }

        internal sealed class ResultColumn
        {
            public string Name;
            public Source Source;
            public PnPColumn Column;
        }

        private readonly PnPDatabase _database;
        private readonly Dictionary<PnPTableQuerySpecification, Source> _compiled = new Dictionary<PnPTableQuerySpecification, Source>();
        private readonly List<string> _where = new List<string>();
        private int _relationshipCount;

        public QuerySql(PnPDatabase database, PnPQueryDefinition definition)
        {
            _database = database;
            Compile(definition.QuerySpecification ?? throw new ArgumentException("The query has no specification."));
            if (!string.IsNullOrWhiteSpace(definition.Filter))
                _where.Add("(" + definition.Filter + ")");
            BuildColumns(definition.SelectList);
            var select = new List<string> { $"{Q(Sources[0].Alias)}.{Q(PnPDatabase.PnPID)} AS {Q(PnPQuery.RowIdColumn)}" };
            select.AddRange(Columns.Select(c => $"{Q(c.Source.Alias)}.{Q(c.Column.Name)} AS {Q(c.Name)}"));
            var from = Sources[0].Sql + " AS " + Q(Sources[0].Alias);
            foreach (var source in Sources.Skip(1))
                from += $" {source.JoinKeyword ?? "INNER JOIN"} {source.Sql} AS {Q(source.Alias)} ON " + (source.On.Count == 0 ? "1=1" : string.Join(" AND ", source.On));
            Text = $"SELECT {string.Join(", ", select)} FROM {from}" + (_where.Count == 0 ? "" : " WHERE " + string.Join(" AND ", _where));
            if (definition.GroupBy != null && definition.GroupBy.Count > 0)
                Text += " GROUP BY " + string.Join(", ", definition.GroupBy.Cast<string>().Select(Expression));
            var order = definition.OrderBy?.Where(s => !string.IsNullOrEmpty(s.SortColumn)).ToList();
            Text += " ORDER BY " + (order == null || order.Count == 0
                ? Q(PnPQuery.RowIdColumn)
                : string.Join(", ", order.Select(s => Expression(s.SortColumn) + (s.SortDirection == ListSortDirection.Descending ? " DESC" : ""))));
        }

        public List<Source> Sources { get; } = new List<Source>();

        public List<ResultColumn> Columns { get; } = new List<ResultColumn>();

        public string Text { get; }

        public List<PnPRowView> Run(string filter, PnPRowIdArray rowIds)
        {
            var conditions = new List<string>();
            if (!string.IsNullOrWhiteSpace(filter))
                conditions.Add("(" + filter + ")");
            if (rowIds != null)
                conditions.Add($"{Q(PnPQuery.RowIdColumn)} IN ({string.Join(",", rowIds)})");
            var sql = conditions.Count == 0 ? Text : $"SELECT * FROM ({Text}) WHERE {string.Join(" AND ", conditions)}";
            var alternates = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var column in Columns)
            {
                var qualified = column.Source.Alias + "." + column.Column.Name;
                if (!alternates.ContainsKey(qualified))
                    alternates[qualified] = column.Name;
                if (column.Source.Table.Name != column.Source.Alias && !alternates.ContainsKey(column.Source.Table.Name + "." + column.Column.Name))
                    alternates[column.Source.Table.Name + "." + column.Column.Name] = column.Name;
                if (!alternates.ContainsKey(column.Column.Name))
                    alternates[column.Column.Name] = column.Name;
            }
            var rows = new List<PnPRowView>();
            using (var reader = _database.Reader(sql))
                while (reader.Read())
                {
                    var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    for (var i = 0; i < Columns.Count; i++)
                        values[Columns[i].Name] = PnPDatabase.ToColumnValue(reader.GetValue(i + 1), Columns[i].Column.ColumnType);
                    rows.Add(new PnPRowView(Convert.ToInt32(reader.GetValue(0)), values, alternates));
                }
            return rows;
        }

        /// <summary>Compiles a specification; returns its table sources, leftmost first.</summary>
        private List<Source> Compile(PnPQuerySpecification specification)
        {
            switch (specification)
            {
                case PnPTableQuerySpecification table:
                    return new List<Source> { CompileTable(table) };
                case PnPEqualJoinQuerySpecification join:
                {
                    var left = Compile(join.LeftQuerySpecification);
                    var before = Sources.Count;
                    var right = Compile(join.RightQuerySpecification);
                    var keyword = join.JoinOperation == JoinType.LeftOuterJoin ? "LEFT JOIN" : "INNER JOIN";
                    foreach (var source in Sources.Skip(before).Where(s => s.JoinKeyword == null))
                        source.JoinKeyword = keyword;
                    for (var i = 0; i < Math.Min(join.LeftJoinColumns.Count, join.RightJoinColumns.Count); i++)
                    {
                        var l = Resolve(left, join.LeftJoinColumns[i]);
                        var r = Resolve(right, join.RightJoinColumns[i]);
                        AddCondition($"{Q(l.Key.Alias)}.{Q(l.Value)} = {Q(r.Key.Alias)}.{Q(r.Value)}", l.Key, r.Key);
                    }
                    return left.Concat(right).ToList();
                }
                case PnPRelationshipQuerySpecification relationship:
                {
                    var left = Compile(relationship.LeftQuerySpecification);
                    var before = Sources.Count;
                    var right = Compile(relationship.RightQuerySpecification);
                    foreach (var source in Sources.Skip(before).Where(s => s.JoinKeyword == null))
                        source.JoinKeyword = "INNER JOIN";
                    var parts = relationship.RelationshipTypes.Cast<string>().Where(_database.RelationshipTypes.Contains)
                        .Select(t => $"SELECT {Q(relationship.LeftRole)} AS L, {Q(relationship.RightRole)} AS R FROM {Q(t)}").ToList();
                    var link = new Source
                    {
                        Alias = "__relationship" + ++_relationshipCount,
                        Sql = "(" + (parts.Count == 0 ? "SELECT NULL AS L, NULL AS R WHERE 0" : string.Join(" UNION ALL ", parts)) + ")",
                        JoinKeyword = "INNER JOIN"
                    };
                    link.On.Add($"{Q(link.Alias)}.L = {Q(left[0].Alias)}.{Q(PnPDatabase.PnPID)}");
                    link.On.Add($"{Q(link.Alias)}.R = {Q(right[0].Alias)}.{Q(PnPDatabase.PnPID)}");
                    Sources.Add(link);
                    return left.Concat(right).ToList();
                }
                default:
                    throw new ArgumentException("Unknown query specification.");
            }
        }

        private Source CompileTable(PnPTableQuerySpecification specification)
        {
            if (_compiled.TryGetValue(specification, out var existing))
                return existing;
            var table = _database.Tables[specification.TableName] ?? throw new PnPException(PnPCompletionStatus.InvalidObject, $"The table '{specification.TableName}' does not exist.");
            var alias = table.Name;
            for (var n = 2; Sources.Any(s => string.Equals(s.Alias, alias, StringComparison.OrdinalIgnoreCase)); n++)
                alias = table.Name + "_" + n;
            var sql = $"(SELECT * FROM ({PnPDatabase.FlatSelect(table)}) AS {Q(table.Name)}" + (string.IsNullOrWhiteSpace(specification.Filter) ? "" : " WHERE " + specification.Filter) + ")";
            var source = new Source { Alias = alias, Table = table, Sql = sql };
            Sources.Add(source);
            _compiled[specification] = source;
            return source;
        }

        /// <summary>Attaches a join condition to the later of its two sources (or to WHERE when both came before).</summary>
        private void AddCondition(string condition, Source a, Source b)
        {
            var last = Sources.IndexOf(a) > Sources.IndexOf(b) ? a : b;
            if (Sources.IndexOf(last) == 0)
                _where.Add(condition);
            else
                last.On.Add(condition);
        }

        /// <summary>Finds the source of a column name ("Column" or "Class.Column") among the given sources.</summary>
        private static KeyValuePair<Source, string> Resolve(IEnumerable<Source> sources, string name)
        {
            var dot = name.LastIndexOf('.');
            var column = dot < 0 ? name : name.Substring(dot + 1);
            var qualifier = dot < 0 ? null : name.Substring(0, dot);
            foreach (var source in sources.Where(s => s.Table != null))
            {
                if (qualifier != null && !string.Equals(source.Alias, qualifier, StringComparison.OrdinalIgnoreCase) && !source.Table.IsKindOf(qualifier))
                    continue;
                var found = source.Table.AllColumns[column];
                if (found != null && !found.IsExtensionColumn)
                    return new KeyValuePair<Source, string>(source, found.Name);
            }
            throw new PnPException(PnPCompletionStatus.InvalidObject, $"The column '{name}' is not in the query.");
        }

        private void BuildColumns(StringCollection selectList)
        {
            var tables = Sources.Where(s => s.Table != null).ToList();
            if (selectList != null && selectList.Count > 0)
            {
                foreach (string name in selectList)
                {
                    var resolved = Resolve(tables, name);
                    Columns.Add(new ResultColumn { Name = name, Source = resolved.Key, Column = resolved.Key.Table.AllColumns[resolved.Value] });
                }
                return;
            }
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var source in tables)
                foreach (var column in source.Table.AllColumns.Where(c => !c.IsExtensionColumn))
                    Columns.Add(new ResultColumn { Name = used.Add(column.Name) ? column.Name : source.Alias + "." + column.Name, Source = source, Column = column });
        }

        /// <summary>SQL for a column named in GROUP BY or ORDER BY: the result column if it is one, else the name as written.</summary>
        private string Expression(string name)
        {
            var result = Columns.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
            if (result != null)
                return $"{Q(result.Source.Alias)}.{Q(result.Column.Name)}";
            try
            {
                var resolved = Resolve(Sources, name);
                return $"{Q(resolved.Key.Alias)}.{Q(resolved.Value)}";
            }
            catch (PnPException)
            {
                return name;
            }
        }

        private static string Q(string name) => PnPDatabase.Quote(name);
    }
}
