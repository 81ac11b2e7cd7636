using System.IO;
using System.Linq;
using System.Xml.Linq;
using Autodesk.ProcessPower.DataObjects;

namespace FenroNor.AcPlant.Tests
{
    /// <summary>
    /// The sample project with what the data views show, on top of <see cref="Create"/>'s:
    /// <code>
    /// PnPDrawings          drawing numbers (PnID): PID001.dwg "PID-001", a second drawing PID002.dwg "PID-002"
    /// Pump P-101           placed on both drawings
    /// PipeLines            lines L-1 on PID001 and L-2 on PID002, both in line group 100 (PipeLineGroupRelationship)
    /// LinesWithGroups.xml  a query joining the pipe lines with their drawings and line groups
    /// ProcessPower.xml     a report "Pumps" (Pumps.xml: tag and flow of the pumps, by tag descending), a report "Lost"
    ///                      whose file is missing, a custom view "By description" (EngineeringItems.Description, Pump.Flow)
    /// </code>
    /// Not-placed objects are added by the tests through the ACP database, as the program adds them.
    /// </summary>
    internal static partial class SampleProject
    {
        /// <summary>
        /// This is the second drawing's id. It must differ from DrawingGuid, which PID001.dwg
        /// already uses.
        /// </summary>
        public const string Drawing2Guid = "7C1E9A40-3B2D-4F61-8E0A-5D4C3B2A1F00";

        public static string CreateForViews(string folder)
        {
            // The callback runs inside Create after the base rows are added and before
            // AcceptChanges.
            string projectXml = Create(folder, db =>
            {
                // Adds PnID to the existing drawings table, so PID001's row needs no new row, only
                // a value.
                db.Tables["PnPDrawings"].Columns.Add(new PnPColumn("PnID", typeof(string), 255));
                // PipeLines is concrete and adds no columns. Its Tag comes from EngineeringItems.
                AddClass(db, "PipeLines", "EngineeringItems", "Pipe Lines", false);
                var relationship = new PnPRelationshipType("PipeLineGroupRelationship");
                // The role names PipeLine and PipeLineGroup are also used by the LeftRole and
                // RightRole of LinesWithGroups.xml.
                relationship.RoleTypes.Add(new PnPRoleType("PipeLine", "Line", RoleCardinality.One));
                relationship.RoleTypes.Add(new PnPRoleType("PipeLineGroup", "Group", RoleCardinality.Many));
                db.RelationshipTypes.Add(relationship);
                // Committed before any row uses the PnID column or the PipeLines class.
                db.AcceptSchemaChanges();

                var drawings = db.Tables["PnPDrawings"];
                // Create added only one drawing, so the first row is PID001.
                int drawing1 = drawings.Select()[0].RowId;
                db.GetRow(drawing1)["PnID"] = "PID-001";
                int drawing2 = AddRow(db, "PnPDrawings", ("PnPDrawingGuid", Drawing2Guid), ("Dwg Name", "PID002.dwg"),
                    ("Path", Path.Combine("PID DWG", "PID002.dwg")), ("PnPType", "DWG"), ("PnID", "PID-002"));
                // P-101 already has handle 0x101 on PID001. This second link makes it appear on
                // both drawings.
                Place(db, db.Tables["Pump"].Select("Tag = 'P-101'")[0].RowId, drawing2, 0x201);

                // Line group 100 is the only PipeLineGroup row Create adds.
                int group = db.Tables["PipeLineGroup"].Select()[0].RowId;
                foreach (var (tag, drawing) in new[] { ("L-1", drawing1), ("L-2", drawing2) })
                {
                    int line = AddRow(db, "PipeLines", ("Tag", tag));
                    // Uses the line's row id as its handle, which keeps handles distinct without a
                    // counter.
                    Place(db, line, drawing, line);
                    relationship.Relationships.Add(relationship.CreateRelationship(new[]
                    {
                        new KeyValuePair<string, int>("PipeLine", line), new KeyValuePair<string, int>("PipeLineGroup", group)
                    }));
                }
            });

            new XDocument(new XElement("PnPQueryDefinition",
                new XElement("Table", new XAttribute("Name", "Pump")),
                new XElement("SelectList", new XElement("Column", "Pump.Tag"), new XElement("Column", "Pump.Flow")),
                new XElement("OrderBy", new XElement("Sort", new XAttribute("Column", "Pump.Tag"), new XAttribute("Direction", "Descending")))))
                .Save(Path.Combine(folder, "Pumps.xml"));
            XElement Side(string side, XElement specification) => new XElement(side, specification);
            // A LeftOuterJoin keeps the left rows that have no match on the right.
            XElement Join(XElement left, XElement right, string leftColumn, string rightColumn) => new XElement("EqualJoin",
                new XAttribute("Operation", "LeftOuterJoin"), Side("Left", left), Side("Right", right),
                new XElement("LeftColumn", leftColumn), new XElement("RightColumn", rightColumn));
            XElement Table(string name) => new XElement("Table", new XAttribute("Name", name));
            new XDocument(new XElement("PnPQueryDefinition",
                new XElement("Relationship", new XAttribute("LeftRole", "PipeLine"), new XAttribute("RightRole", "PipeLineGroup"),
                    new XElement("Type", "PipeLineGroupRelationship"),
                    Side("Left", Join(Table("PipeLines"), Join(Table("PnPDataLinks"), Table("PnPDrawings"), "DwgId", "PnPID"), "PnPID", "RowId")),
                    Side("Right", Table("PipeLineGroup")))))
                .Save(Path.Combine(folder, "LinesWithGroups.xml"));
            string partFile = Path.Combine(folder, PartFile);
            var part = XDocument.Load(partFile);
            // No Lost.xml is ever written, so the "Lost" report points at a file that does not
            // exist.
            part.Root.Add(
                new XElement("ReportQueryFiles",
                    new XElement("ReportFile", new XAttribute("name", "Pumps"), new XAttribute("fileName", "Pumps.xml")),
                    new XElement("ReportFile", new XAttribute("name", "Lost"), new XAttribute("fileName", "Lost.xml"))),
                new XElement("ProjectDataViews",
                    new XElement("ProjectDataView", new XAttribute("name", "By description"), new XAttribute("scope", "Project"), new XAttribute("id", "1"),
                        new XElement("Levels",
                            new XElement("ProjectDataViewLevel", new XAttribute("object", "EngineeringItems"), new XAttribute("property", "Description")),
                            new XElement("ProjectDataViewLevel", new XAttribute("object", "Pump"), new XAttribute("property", "Flow"))))));
            part.Save(partFile);
            return projectXml;
        }
    }
}
