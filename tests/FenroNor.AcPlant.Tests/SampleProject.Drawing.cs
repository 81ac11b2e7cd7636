using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;
using Autodesk.ProcessPower.DataObjects;

namespace FenroNor.AcPlant.Tests
{
    internal static partial class SampleProject
    {
        public const string PipingDrawingGuid = "6E1F2A3B-4C5D-4E6F-8A9B-0C1D2E3F4A5B";

        /// <summary>
        /// Adds a Piping part to the project of <paramref name="projectXml"/>, as a Plant project has one: Piping.xml →
        /// Piping.dcf with the classes Pipe, Support, InlineAsset, Connector and P3dLineGroup (Tag), the relationship types
        /// P3dLineGroupPartRelationship (LineGroup, Part) and P3dPartConnection (Part1, Part2), and a drawing PIPE001.dwg.
        /// Returns the Project.xml path.
        /// </summary>
        public static string AddPipingPart(string projectXml, Action<PnPDatabase> extend = null)
        {
            var folder = Path.GetDirectoryName(projectXml);
            var project = XDocument.Load(projectXml);
            // The Piping part is appended after the PnId part that Create wrote, so Create must
            // have run first.
            project.Root.Element("ProjectParts").Add(new XElement("ProjectPart", new XAttribute("name", "Piping"), new XAttribute("fileName", "Piping.xml")));
            project.Save(projectXml);
            new XDocument(new XElement("ProjectPart",
                new XElement("ProjectUnitsType", "Metric"),
                new XElement("ProjectFiles", new XElement("DataCacheFile", new XAttribute("fileName", "Piping.dcf")))))
                .Save(Path.Combine(folder, "Piping.xml"));
            using (var db = PnPDatabase.Create(Path.Combine(folder, "Piping.dcf")))
            {
                // Each class is concrete, sits directly under PnPBase, has only a Tag column, and
                // uses its class name as its display name.
                foreach (var name in new[] { "Pipe", "Support", "InlineAsset", "Connector", "P3dLineGroup" })
                    AddClass(db, name, "PnPBase", name, false, "Tag");
                AddRelationshipType(db, "P3dLineGroupPartRelationship", "LineGroup", "Part");
                AddRelationshipType(db, "P3dPartConnection", "Part1", "Part2");
                // The path has no folder, so PIPE001.dwg sits in the project folder itself, unlike
                // PID001.dwg under "PID DWG".
                AddRow(db, "PnPDrawings", ("PnPDrawingGuid", PipingDrawingGuid), ("Dwg Name", "PIPE001.dwg"), ("Path", "PIPE001.dwg"), ("PnPType", "DWG"));
                // The callback runs before AcceptChanges, so its rows are committed together with
                // the drawing row.
                extend?.Invoke(db);
                db.AcceptChanges();
            }
            return projectXml;
        }

        /// <summary>Adds a relationship type of two roles.</summary>
        public static void AddRelationshipType(PnPDatabase db, string name, string role1, string role2)
        {
            var type = new PnPRelationshipType(name);
            // Both roles are Many. A type made here can relate a row in either role any number of
            // times.
            type.RoleTypes.Add(new PnPRoleType(role1, role1, RoleCardinality.Many));
            type.RoleTypes.Add(new PnPRoleType(role2, role2, RoleCardinality.Many));
            db.RelationshipTypes.Add(type);
        }

        /// <summary>Relates two rows, the first in the type's first role.</summary>
        public static void Relate(PnPDatabase db, string typeName, int rowId1, int rowId2)
        {
            // The type must already exist. rowId1 always goes to RoleTypes[0], so the role order
            // at creation decides which row plays which role.
            var type = db.RelationshipTypes[typeName];
            type.Relationships.Add(type.CreateRelationship(new[]
            {
                new KeyValuePair<string, int>(type.RoleTypes[0].Name, rowId1), new KeyValuePair<string, int>(type.RoleTypes[1].Name, rowId2),
            }));
        }
    }
}
