using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Autodesk.ProcessPower.DataObjects;

namespace FenroNor.AcPlant.Tests
{
    // What the project and database jobs (J02, J04-J13) need beyond the sample project: part-file entries, the files that
    // Plant 3D or Project Setup leave in the project folder, relationships, and a Misc part.
    internal static partial class SampleProject
    {
        /// <summary>
        /// Rules and their operators carry xsi:type attributes. Declaring this namespace on
        /// ArrayOfPnPRule makes LINQ to XML write them with the "xsi" prefix.
        /// </summary>
        public static readonly XNamespace Xsi = "http://www.w3.org/2001/XMLSchema-instance";

        /// <summary>Adds elements to the PnId part file, as Project Setup writes them (reports, views, rules, triggers).</summary>
        public static void AddToPart(string folder, params XElement[] elements)
        {
            // The part file is loaded and saved whole. Elements are appended at the end of the
            // root, so calling twice with the same element name gives two siblings, not a merge.
            var file = Path.Combine(folder, PartFile);
            var part = XDocument.Load(file);
            part.Root.Add(elements);
            part.Save(file);
        }

        /// <summary>The part file's rules: a drawing-property acquisition rule for each (class, column).</summary>
        public static XElement Rules(params (string Class, string Column)[] rules) =>
            new XElement("ProjectRules", new XElement("ArrayOfPnPRule", new XAttribute(XNamespace.Xmlns + "xsi", Xsi),
                rules.Select(r => new XElement("PnPRule", new XAttribute(Xsi + "type", "PnPPropertyAcquisitionRule"),
                    new XElement("Name", r.Class + r.Column), new XElement("Classname", r.Class), new XElement("ColumnName", r.Column),
                    new XElement("InitializeOnly", "false"), new XElement("NotOverridable", "true"),
                    new XElement("Operator", new XAttribute(Xsi + "type", "PnPDrawingProperty"),
                        new XElement("CategoryName", "General"), new XElement("PropertyName", "Title"))))));

        /// <summary>Writes a file under the project folder; returns its path.</summary>
        public static string WriteFile(string folder, string name, XElement content)
        {
            var file = Path.Combine(folder, name);
            // Lets the name include a subfolder, such as "Reports/Pumps.xml". It does nothing when
            // the folder already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            content.Save(file);
            return file;
        }

        /// <summary>Relates two rows by a relationship type of two roles (made if missing).</summary>
        public static void Relate(PnPDatabase db, string type, string role1, int row1, string role2, int row2)
        {
            // The type is built only on the first call for its name. Later calls must pass the
            // same role names, because an existing type's roles are not checked.
            if (!db.RelationshipTypes.Contains(type))
            {
                var relationshipType = new PnPRelationshipType(type);
                // The first role is One and the second Many. The other Relate overload expects
                // both roles as Many, as AddRelationshipType makes them.
                relationshipType.RoleTypes.Add(new PnPRoleType(role1, role1, RoleCardinality.One));
                relationshipType.RoleTypes.Add(new PnPRoleType(role2, role2, RoleCardinality.Many));
                db.RelationshipTypes.Add(relationshipType);
            }
            var types = db.RelationshipTypes[type];
            types.Relationships.Add(types.CreateRelationship(new[] { new KeyValuePair<string, int>(role1, row1), new KeyValuePair<string, int>(role2, row2) }));
        }

        /// <summary>The row id of the first row of the class whose column holds the value.</summary>
        public static int Find(PnPDatabase db, string className, string column, string value) =>
            db.Tables[className].Select($"\"{column}\"='{value}'")[0].RowId;

        /// <summary>Adds a Misc part (Misc.xml, Misc.dcf with its PnPDrawings) to Project.xml.</summary>
        public static void AddMiscPart(string folder)
        {
            var project = XDocument.Load(Path.Combine(folder, "Project.xml"));
            // Misc is registered in Project.xml before Misc.xml and Misc.dcf are written.
            project.Root.Element("ProjectParts").Add(new XElement("ProjectPart", new XAttribute("name", "Misc"), new XAttribute("fileName", "Misc.xml")));
            project.Save(Path.Combine(folder, "Project.xml"));
            WriteFile(folder, "Misc.xml", new XElement("ProjectPart",
                new XElement("ProjectFiles", new XElement("DataCacheFile", new XAttribute("fileName", "Misc.dcf")))));
            using (var db = PnPDatabase.Create(Path.Combine(folder, "Misc.dcf")))
            {
                // The Misc database gets only these drawing columns and no rows.
                // AcceptSchemaChanges commits them before the database is disposed.
                db.Tables["PnPDrawings"].Columns.Add(new PnPColumn("Title", typeof(string), 255));
                db.Tables["PnPDrawings"].Columns.Add(new PnPColumn("PnPUnc", typeof(string), 1024));
                db.Tables["PnPDrawings"].Columns.Add(new PnPColumn("PnPPromptForTemplate", typeof(bool), -1));
                db.AcceptSchemaChanges();
            }
        }
    }
}
