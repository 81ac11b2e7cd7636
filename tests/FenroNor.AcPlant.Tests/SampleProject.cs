using System.IO;
using System.Xml.Linq;
using Autodesk.ProcessPower.DataObjects;

namespace FenroNor.AcPlant.Tests
{
    /// <summary>
    /// Writes a small Plant project the way Plant 3D leaves one on disk, playing the host's part:
    /// <code>
    /// Project.xml          ProjectName, ProjectVersion, ProjectVersionMinor, ProjectParts/ProjectPart[@name="PnId" @fileName="ProcessPower.xml"]
    /// ProcessPower.xml     the PnId part: ProjectDescription, ProjectStandardType, ProjectFiles/DataCacheFile[@fileName="ProcessPower.dcf"]
    /// ProcessPower.dcf     its database: PnPBase, PnPDrawings, PnPDataLinks (made by the stand-in) and the classes
    ///                      EngineeringItems (Tag, Description) > Equipment > Pump (Flow), NonEngineeringItems,
    ///                      PipeLineGroup (Tag, LineNumber); a drawing PID001.dwg, pumps P-101 and P-102 placed on it,
    ///                      pump P-103 not placed, line group 100.
    /// </code>
    /// Later tests extend the database through <see cref="AddClass"/> and <see cref="AddRow"/> on the open
    /// database that <see cref="Create"/> hands to its <c>extend</c> callback.
    /// </summary>
    internal static partial class SampleProject
    {
        public const string Name = "Sample";
        /// <summary>
        /// Project.xml names this file as the PnId part, and the other SampleProject files load it
        /// by this constant.
        /// </summary>
        public const string PartFile = "ProcessPower.xml";
        public const string DatabaseFile = "ProcessPower.dcf";
        public const string DrawingGuid = "2D5A3E0B-6A0B-4C7E-9C5E-0A1B2C3D4E5F";

        /// <summary>Writes the project into <paramref name="folder"/>; returns the path of its Project.xml.</summary>
        public static string Create(string folder, Action<PnPDatabase> extend = null)
        {
            // Does nothing if the folder exists. The Save calls below overwrite any existing
            // files.
            Directory.CreateDirectory(folder);
            new XDocument(new XElement("Project",
                new XElement("ProjectName", Name),
                new XElement("ProjectVersion", "26"),
                new XElement("ProjectVersionMinor", "0"),
                new XElement("ProjectParts", new XElement("ProjectPart", new XAttribute("name", "PnId"), new XAttribute("fileName", PartFile)))))
                .Save(Path.Combine(folder, "Project.xml"));
            new XDocument(new XElement("ProjectPart",
                new XElement("ProjectDescription", "Sample P&ID project"),
                new XElement("ProjectStandardType", "ISA-S5A-1984"),
                new XElement("ProjectFiles", new XElement("DataCacheFile", new XAttribute("fileName", DatabaseFile)))))
                .Save(Path.Combine(folder, PartFile));

            using (var db = PnPDatabase.Create(Path.Combine(folder, DatabaseFile)))
            {
                // EngineeringItems and Equipment are abstract. Rows go only into Pump, which
                // inherits Tag and Description.
                var items = AddClass(db, "EngineeringItems", "PnPBase", "Engineering Items", true, "Tag", "Description");
                var equipment = AddClass(db, "Equipment", "EngineeringItems", "Equipment", true);
                AddClass(db, "Pump", "Equipment", "Pump", false);
                // Flow is added after AddClass has put Pump into db.Tables, so the column goes
                // onto the registered table.
                db.Tables["Pump"].Columns.Add(new PnPColumn("Flow", typeof(double), -1));
                AddClass(db, "NonEngineeringItems", "PnPBase", "Non Engineering Items", true);
                AddClass(db, "PipeLineGroup", "PnPBase", "Pipe Line Group", false, "Tag", "LineNumber");
                // Classes and columns must be committed before rows are added to them.
                db.AcceptSchemaChanges();

                // The path is relative to the project folder.
                int drawing = AddRow(db, "PnPDrawings", ("PnPDrawingGuid", DrawingGuid), ("Dwg Name", "PID001.dwg"), ("Path", Path.Combine("PID DWG", "PID001.dwg")), ("PnPType", "DWG"));
                // Handles must differ for objects on the same drawing: 0x101 and 0x102 for PID001.
                Place(db, AddRow(db, "Pump", ("Tag", "P-101"), ("Description", "Feed pump"), ("Flow", 12.5)), drawing, 0x101);
                Place(db, AddRow(db, "Pump", ("Tag", "P-102"), ("Description", "Spare pump"), ("Flow", 8.0)), drawing, 0x102);
                // P-103 has no data link and no Flow, so it is the not-placed pump, and its Flow
                // stays unset.
                AddRow(db, "Pump", ("Tag", "P-103"), ("Description", "Not placed"));
                AddRow(db, "PipeLineGroup", ("Tag", "100"), ("LineNumber", "100"));
                // The callback sees the drawing, pumps and line group, and runs before
                // AcceptChanges so its own changes are committed as well.
                extend?.Invoke(db);
                db.AcceptChanges();
            }
            return Path.Combine(folder, "Project.xml");
        }

        /// <summary>Adds a class (a table under <paramref name="baseClass"/>) with string columns and a display name.</summary>
        public static PnPTable AddClass(PnPDatabase db, string name, string baseClass, string displayName, bool isAbstract, params string[] columns)
        {
            // The base class must already be in db.Tables.
            var table = new PnPTable(name, db.Tables[baseClass], isAbstract);
            foreach (var column in columns)
                table.Columns.Add(new PnPColumn(column, typeof(string), 255));
            // The display name is set before the table is added to the database.
            table.SetTableAttribute(PnPDatabase.DisplayNameAttribute, displayName, "String");
            db.Tables.Add(table);
            return table;
        }

        /// <summary>Adds a row to a class; returns its row id.</summary>
        public static int AddRow(PnPDatabase db, string className, params (string Column, object Value)[] values)
        {
            var row = db.Tables[className].NewRow();
            // Values are set in order, so a repeated column keeps the last value.
            foreach (var (column, value) in values)
                row[column] = value;
            db.Tables[className].Rows.Add(row);
            return row.RowId;
        }

        /// <summary>Links a row to a drawing object (handle) of a drawing, as placing it in Plant does.</summary>
        public static void Place(PnPDatabase db, int rowId, int drawingRowId, int handle) =>
            AddRow(db, "PnPDataLinks", ("RowId", rowId), ("DwgId", drawingRowId), ("RowClassName", db.GetRowTableName(rowId)),
                ("DwgHandleLow", handle), ("DwgHandleHigh", 0), ("DwgSubIndex", 0));
    }
}
