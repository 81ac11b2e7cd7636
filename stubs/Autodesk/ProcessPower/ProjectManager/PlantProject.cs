// Stand-in for the host, AutoCAD Plant 3D: a Plant project read from its Project.xml, its parts (with their databases, drawings and data links) and string tables.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.ProcessPower.DataLinks;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.PlantInstance;

namespace Autodesk.ProcessPower.ProjectManager
{
    public enum ProjectUnitsType
    {
        Metric,
        English
    }

    public enum DwgProject
    {
        DwgIsNotPartOfCurrentProject,
        DwgIsPartOfCurrentProject
    }

    /// <summary>
    /// A Plant project: Project.xml (ProjectName, ProjectParts/ProjectPart[@name, @fileName, @relativeFileName])
    /// naming the part files, each part file naming its database (ProjectFiles/DataCacheFile[@fileName, @relativeFileName]).
    /// </summary>
    public class PlantProject
    {
        private AppStringTableReader _stringTableReader;

        internal PlantProject(string fileName)
        {
            FileName = Path.GetFullPath(fileName);
            var root = XDocument.Load(FileName).Root;
            ProjectName = (string)root.Element("ProjectName");
            var parts = new List<Project>();
            foreach (var element in root.Elements("ProjectParts").Elements("ProjectPart"))
            {
                var name = (string)element.Attribute("name");
                var partFile = ResolveFile(ProjectFolderPath, (string)element.Attribute("fileName"), (string)element.Attribute("relativeFileName"));
                parts.Add(string.Equals(name, "Misc", StringComparison.OrdinalIgnoreCase) ? new MiscProject(this, name, partFile) : new Project(this, name, partFile));
            }
            ProjectParts = new ProjectPartCollection(parts);
        }

        /// <summary>The Project.xml file.</summary>
        public string FileName { get; }

        public string ProjectFolderPath => Path.GetDirectoryName(FileName);

        public string ProjectName { get; }

        public ProjectPartCollection ProjectParts { get; }

        public AppStringTableReader GetStringTableReader() => _stringTableReader ??= new AppStringTableReader(Path.Combine(ProjectFolderPath, "StringTables.xml"));

        /// <summary>The project file is not changed by this stand-in; saves the string tables.</summary>
        public void Save() => _stringTableReader?.SaveStringTables();

        /// <summary>A file named by a project XML file: its relative name (to <paramref name="folder"/>) if given, else its name.</summary>
        internal static string ResolveFile(string folder, string fileName, string relativeFileName)
        {
            if (!string.IsNullOrEmpty(relativeFileName) && !Path.IsPathRooted(relativeFileName))
            {
                var combined = Path.Combine(folder, relativeFileName);
                return Path.GetFullPath(string.IsNullOrEmpty(Path.GetExtension(combined)) && !string.IsNullOrEmpty(fileName) ? Path.Combine(combined, Path.GetFileName(fileName)) : combined);
            }
            if (string.IsNullOrEmpty(fileName))
                return null;
            return Path.GetFullPath(Path.IsPathRooted(fileName) ? fileName : Path.Combine(folder, fileName));
        }
    }

    public class ProjectPartCollection : IEnumerable<Project>
    {
        private readonly List<Project> _parts;

        internal ProjectPartCollection(List<Project> parts)
        {
            _parts = parts;
        }

        public int Count => _parts.Count;

        public Project this[string name] => _parts.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

        public bool Contains(string name) => this[name] != null;

        public IEnumerator<Project> GetEnumerator() => _parts.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class DrawingCategory
    {
        public DrawingCategory(string name, string displayName)
        {
            Name = name;
            DisplayName = displayName;
        }

        public string Name { get; }

        public string DisplayName { get; }
    }

    public class DrawingProperty
    {
        public DrawingProperty(string name, string displayName)
        {
            Name = name;
            DisplayName = displayName;
        }

        public string Name { get; }

        public string DisplayName { get; }
    }

    public static class CategorizedPropertyValue
    {
        /// <summary>The PnPDrawings column of a categorized drawing property: "Category_Property".</summary>
        public static string GetCategoryFieldName(string category, string property) => category + "_" + property;
    }

    public static class PropertyUtils
    {
        /// <summary>
        /// A categorized property (column "Category_Property" of a table) is visible unless that column of the current
        /// project's database is marked hidden (ISHIDDEN).
        /// </summary>
        public static bool IsCategorizedPropertyVisibleToUser(string tableName, string category, string property)
        {
            var column = CategorizedPropertyValue.GetCategoryFieldName(category, property);
            foreach (var part in PlantApplication.CurrentProject?.ProjectParts ?? Enumerable.Empty<Project>())
            {
                if (part.DataCacheFile == null || !File.Exists(part.DataCacheFile))
                    continue;
                var tables = part.DataLinksManager.GetPnPDatabase().Tables;
                if (tables.Contains(tableName) && tables[tableName].AllColumns.Contains(column))
                    return !string.Equals(tables[tableName].GetColumnAttribute(column, "ISHIDDEN"), "true", StringComparison.OrdinalIgnoreCase);
            }
            return true;
        }
    }

    /// <summary>
    /// A part of a project (PnId, Piping, ...): its part file (ProjectStandardType, ProjectUnitsType,
    /// ProjectFiles/DataCacheFile), its database and data links, and its drawings (rows of PnPDrawings).
    /// </summary>
    public class Project
    {
        private readonly XElement _root;

        internal Project(PlantProject owner, string name, string fileName)
        {
            OwnerPlantProject = owner;
            Name = name;
            FileName = fileName;
            _root = XDocument.Load(fileName).Root;
            var dataCache = _root.Element("ProjectFiles")?.Element("DataCacheFile");
            DataCacheFileRelativePath = (string)dataCache?.Attribute("relativeFileName") ?? (string)dataCache?.Attribute("fileName");
            DataCacheFile = dataCache == null ? null : PlantProject.ResolveFile(Path.GetDirectoryName(fileName), (string)dataCache.Attribute("fileName"), (string)dataCache.Attribute("relativeFileName"));
            DataLinksManager = new DataLinksManager(() => PnPDatabase.Open(DataCacheFile));
        }

        public PlantProject OwnerPlantProject { get; }

        /// <summary>The part's name in Project.xml (PnId, Piping, Misc, ...).</summary>
        public string Name { get; }

        /// <summary>The part file.</summary>
        public string FileName { get; }

        /// <summary>The part's database file.</summary>
        public string DataCacheFile { get; }

        public string DataCacheFileRelativePath { get; }

        public DataLinksManager DataLinksManager { get; }

        public string ProjectStandardType => (string)_root.Element("ProjectStandardType");

        public ProjectUnitsType ProjectUnitsType =>
            Enum.TryParse((string)_root.Element("ProjectUnitsType"), true, out ProjectUnitsType units) ? units : ProjectUnitsType.Metric;

        /// <summary>The part's symbol and style drawing. Stand-in: the drawing side's in-memory drawing, set by whoever opens the project.</summary>
        public Database SymbolAndStyleDwg { get; set; }

        public bool HasDrawingPropertyCategories => GetDrawingCategoryMetadata().Count > 0;

        /// <summary>The drawing property categories: rows of PnPDrawingCategories (CategoryName, DisplayName).</summary>
        public List<DrawingCategory> GetDrawingCategoryMetadata()
        {
            var db = DataLinksManager.GetPnPDatabase();
            if (!db.Tables.Contains("PnPDrawingCategories"))
                return new List<DrawingCategory>();
            return db.Tables["PnPDrawingCategories"].Select()
                .Select(r => new DrawingCategory(r["CategoryName"] as string, r["DisplayName"] as string)).ToList();
        }

        /// <summary>The drawing properties of a category: PnPDrawings columns whose DRAWINGCATEGORY attribute names it.</summary>
        public IEnumerable<DrawingProperty> GetDrawingPropertyMetadata(string category)
        {
            var table = DataLinksManager.GetPnPDatabase().Tables["PnPDrawings"];
            return table.AllColumns
                .Where(c => string.Equals(table.GetColumnAttribute(c.Name, "DRAWINGCATEGORY"), category, StringComparison.OrdinalIgnoreCase))
                .Select(c => new DrawingProperty(table.GetColumnAttribute(c.Name, "DRAWINGPROPERTY") ?? c.Name, table.GetColumnAttribute(c.Name, PnPDatabase.DisplayNameAttribute) ?? c.Name))
                .ToList();
        }

        /// <summary>The part file is not changed by this stand-in; its database is written as it changes.</summary>
        public bool Save() => File.Exists(FileName);

        /// <summary>The drawing, file or folder of a PnPDrawings row; null if there is none.</summary>
        public PnPProjectItem FindProjectItem(int rowId)
        {
            var row = DataLinksManager.GetPnPDatabase().GetRow(rowId);
            return row != null && row.Table.IsKindOf("PnPDrawings") ? ToItem(row) : null;
        }

        /// <summary>The project file whose file is the given one.</summary>
        public PnPProjectFile GetDwgByLocalResolvedPath(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
                return null;
            var full = Path.GetFullPath(fileName);
            foreach (var row in DataLinksManager.GetPnPDatabase().Tables["PnPDrawings"].Select())
                if (ToItem(row) is PnPProjectFile file && string.Equals(file.ResolvedFileName, full, StringComparison.OrdinalIgnoreCase))
                    return file;
            return null;
        }

        private PnPProjectItem ToItem(PnPRow row)
        {
            string Text(string column) => row.Table.AllColumns.Contains(column) && row[column] is string s ? s : null;
            var type = Text("PnPType");
            if (string.Equals(type, "FOLDER", StringComparison.OrdinalIgnoreCase))
            {
                var folder = new PnPProjectFolder(row.RowId, Text("Dwg Name") ?? Text("Path"));
                if (row.Table.AllColumns.Contains("PnPParentGuid"))
                    foreach (var child in row.Table.Select("PnPParentGuid = " + PnPDatabase.ToSQLLiteral(Text("PnPDrawingGuid"))))
                        folder.Children.Add(ToItem(child));
                return folder;
            }
            var resolved = PlantProject.ResolveFile(Path.GetDirectoryName(FileName), Text("Path") ?? Text("Dwg Name"), Text("PnPRelativePath"));
            if (type == null || string.Equals(type, "DWG", StringComparison.OrdinalIgnoreCase))
                return new PnPProjectDrawing(row.RowId, Text("Dwg Name"), resolved, Text("PnPDrawingGuid"));
            return new PnPProjectFile(row.RowId, Text("Dwg Name"), resolved);
        }
    }

    /// <summary>The project's part for miscellaneous files.</summary>
    public class MiscProject : Project
    {
        internal MiscProject(PlantProject owner, string name, string fileName)
            : base(owner, name, fileName)
        {
        }
    }

    public class PnPProjectItem
    {
        internal PnPProjectItem(int rowId, string name)
        {
            RowId = rowId;
            Name = name;
        }

        public int RowId { get; }

        public string Name { get; }
    }

    public class PnPProjectFolder : PnPProjectItem
    {
        internal PnPProjectFolder(int rowId, string name)
            : base(rowId, name)
        {
        }

        public List<PnPProjectItem> Children { get; } = new List<PnPProjectItem>();
    }

    public class PnPProjectFile : PnPProjectItem
    {
        internal PnPProjectFile(int rowId, string name, string resolvedFileName)
            : base(rowId, name)
        {
            ResolvedFileName = resolvedFileName;
        }

        public string ResolvedFileName { get; }
    }

    public class PnPProjectDrawing : PnPProjectFile
    {
        internal PnPProjectDrawing(int rowId, string name, string resolvedFileName, string guid)
            : base(rowId, name, resolvedFileName)
        {
            Guid = guid;
        }

        /// <summary>The drawing's PnPDrawingGuid.</summary>
        public string Guid { get; }
    }

    public static class PnPProjectUtils
    {
        /// <summary>Whether the document's file is a drawing of a part of the current project (and which part).</summary>
        public static DwgProject DoesDocumentBelongToCurrentProject(Document document, out string partName, out string projectName)
        {
            partName = null;
            projectName = null;
            var project = PlantApplication.CurrentProject;
            if (project == null || document == null)
                return DwgProject.DwgIsNotPartOfCurrentProject;
            foreach (var part in project.ProjectParts)
            {
                if (part.GetDwgByLocalResolvedPath(document.Name) == null)
                    continue;
                partName = part.Name;
                projectName = project.ProjectName;
                return DwgProject.DwgIsPartOfCurrentProject;
            }
            return DwgProject.DwgIsNotPartOfCurrentProject;
        }

        /// <summary>The name of the current project's part that the drawing is open in; null if none.</summary>
        public static string GetProjectPartTypeFromDrawingFile(Database database) =>
            PlantApplication.CurrentProject?.ProjectParts.FirstOrDefault(p => p.DataLinksManager.GetDrawingId(database) != -1)?.Name;
    }

    /// <summary>
    /// The project's own string tables (display names of classes and properties), kept in StringTables.xml in the
    /// project folder: String[@Type, @Table, @Column, @Value].
    /// </summary>
    public class AppStringTableReader
    {
        [Flags]
        public enum StringTableType
        {
            ProjectStringTable = 1,
            P3dStringTable = 2
        }

        private readonly string _fileName;
        private readonly Dictionary<string, string> _strings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        internal AppStringTableReader(string fileName)
        {
            _fileName = fileName;
            if (!File.Exists(fileName))
                return;
            foreach (var element in XDocument.Load(fileName).Root.Elements("String"))
                _strings[Key((StringTableType)Enum.Parse(typeof(StringTableType), (string)element.Attribute("Type")), (string)element.Attribute("Table"), (string)element.Attribute("Column"))] = (string)element.Attribute("Value");
        }

        public bool FindLocalizedString(StringTableType type, string table, string column, ref string value)
        {
            foreach (StringTableType single in Enum.GetValues(typeof(StringTableType)))
                if ((type & single) != 0 && _strings.TryGetValue(Key(single, table, column), out var found))
                {
                    value = found;
                    return true;
                }
            return false;
        }

        /// <summary>Sets the display name of a class (<paramref name="column"/> null) or of a property.</summary>
        public void SetLocalizedString(StringTableType type, string table, string column, string value)
        {
            foreach (StringTableType single in Enum.GetValues(typeof(StringTableType)))
                if ((type & single) != 0)
                    _strings[Key(single, table, column)] = value;
        }

        public void SaveStringTables()
        {
            new XDocument(new XElement("StringTables", _strings.Select(p =>
            {
                var parts = p.Key.Split('|');
                return new XElement("String", new XAttribute("Type", parts[0]), new XAttribute("Table", parts[1]), new XAttribute("Column", parts[2]), new XAttribute("Value", p.Value ?? ""));
            }))).Save(_fileName);
        }

        private static string Key(StringTableType type, string table, string column) => type + "|" + table + "|" + (column ?? "");
    }
}
