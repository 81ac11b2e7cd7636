using System.IO;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.PlantInstance;
using FenroNor.AcPlant.ACP;
using FenroNor.AcPlant.Database;
using FenroNor.AcPlant.Project;
using FenroNor.AcPlantCommon;
using FenroNor.BelvoVia.ACP;
using FenroNor.BelvoViaCommon.ACP;

namespace FenroNor.AcPlant.Tests
{
    /// <summary>
    /// The sample project with what the not-placed objects (ACP) need:
    /// <code>
    /// classes              EngineeringItems (+ AcquisitionProperties) > ControlValve (BodyType, ActuatorType), GlobeValve,
    ///                      Actuators > DiaphragmActuator, Lines > PipeLines, SignalLines; SignalLineGroup; PnPTagRegistry (RowId, Tag) and
    ///                      PnPTagEnlistedColumns (EngineeringItems.Tag enlisted)
    /// ACPlantTools/ACPPidRelationshipTypes.xml   the project's relationship types template: Equipment owns Equipment,
    ///                      ControlValve owns Actuators, PipeLineGroup owns PipeLines, SignalLineGroup owns SignalLines
    /// ACPlantTools/ACPProcessPower.dcf           (<see cref="WriteLegacyAcp"/>) a legacy ACP file to migrate
    /// </code>
    /// </summary>
    internal static partial class SampleProject
    {
        /// <summary>
        /// These owner/owned pairs are the relationships written into the template and checked by
        /// the ACP tests.
        /// </summary>
        public static readonly (string Owner, string Owned)[] AcpRelationshipTypes =
            { ("Equipment", "Equipment"), ("ControlValve", "Actuators"), ("PipeLineGroup", "PipeLines"), ("SignalLineGroup", "SignalLines") };

        /// <summary>Writes the sample project with the ACP classes and, unless told not to, its relationship types template.</summary>
        public static string CreateForAcp(string folder, bool withTemplate = true, Action<PnPDatabase> extend = null)
        {
            string projectXml = Create(folder, db =>
            {
                // The column is added to EngineeringItems, so every ACP class below it has it too.
                db.Tables["EngineeringItems"].Columns.Add(new PnPColumn("AcquisitionProperties", typeof(string), 255));
                AddClass(db, "ControlValve", "EngineeringItems", "Control Valve", false, "BodyType", "ActuatorType");
                AddClass(db, "GlobeValve", "EngineeringItems", "Globe Valve", false);
                AddClass(db, "Actuators", "EngineeringItems", "Actuators", true);
                AddClass(db, "DiaphragmActuator", "Actuators", "Diaphragm Actuator", false);
                AddClass(db, "Lines", "EngineeringItems", "Lines", true);
                AddClass(db, "PipeLines", "Lines", "Pipe Lines", false);
                AddClass(db, "SignalLines", "Lines", "Signal Lines", false);
                // SignalLineGroup hangs directly from PnPBase and therefore needs its own Tag
                // column.
                AddClass(db, "SignalLineGroup", "PnPBase", "Signal Line Group", false, "Tag");
                AddTagRegistry(db);
                AddClass(db, "PnPTagEnlistedColumns", "PnPBase", "Tag Enlisted Columns", false, "TableName", "ColumnName");
                // This row enlists EngineeringItems.Tag in the tag registry.
                AddRow(db, "PnPTagEnlistedColumns", ("TableName", "EngineeringItems"), ("ColumnName", "Tag"));
                // extend runs last, so it can use every ACP class added above.
                extend?.Invoke(db);
            });
            if (withTemplate)
            {
                var template = new ACPRelationshipTypesTemplate();
                foreach (var (owner, owned) in AcpRelationshipTypes)
                    template.RelationshipTypes.Add(new ACPRelationshipType { Owner = owner, Owned = owned });
                template.ToXml(Path.Combine(folder, "ACPlantTools", "ACPPidRelationshipTypes.xml"));
            }
            return projectXml;
        }

        private static void AddTagRegistry(PnPDatabase db)
        {
            // The registry keeps the row id in a column of its own; the legacy file uses the same
            // table shape.
            var registry = new PnPTable("PnPTagRegistry", db.Tables["PnPBase"], false);
            registry.Columns.Add(new PnPColumn("RowId", typeof(int), -1));
            registry.Columns.Add(new PnPColumn("Tag", typeof(string), 255));
            db.Tables.Add(registry);
        }

        /// <summary>
        /// Writes a legacy ACP file (ACPlantTools/ACPProcessPower.dcf) as older tools left it: class Blower, blower B-201
        /// (graphical, on the sample's drawing, tag registered) owning blower B-202 (non-graphical, on no drawing), the
        /// objects' types in ACPObjectInfo and their relationship in ACPRelationships. Returns the two rows' ids.
        /// </summary>
        public static (int Owner, int Owned) WriteLegacyAcp(string folder)
        {
            using (var legacy = PnPDatabase.Create(Path.Combine(folder, "ACPlantTools", "ACPProcessPower.dcf")))
            {
                AddClass(legacy, "EngineeringItems", "PnPBase", "Engineering Items", true, "Tag", "Description");
                AddClass(legacy, "Equipment", "EngineeringItems", "Equipment", true);
                AddClass(legacy, "Blower", "Equipment", "Blower", false);
                AddTagRegistry(legacy);
                // ACPObjectInfo names its object in a RowId column, not by its own row id.
                AddClass(legacy, "ACPObjectInfo", "PnPBase", "", false, "ObjectType").Columns.Add(new PnPColumn("RowId", typeof(int), -1));
                var relationships = AddClass(legacy, "ACPRelationships", "PnPBase", "", false, "RelationshipName", "Role1", "Role2");
                relationships.Columns.Add(new PnPColumn("RowId1", typeof(int), -1));
                relationships.Columns.Add(new PnPColumn("RowId2", typeof(int), -1));
                // The drawing row uses the sample's DrawingGuid, so B-201 is placed on the sample
                // project's PID001.dwg.
                int drawing = AddRow(legacy, "PnPDrawings", ("PnPDrawingGuid", DrawingGuid), ("Dwg Name", "PID001.dwg"));
                int owner = AddRow(legacy, "Blower", ("Tag", "B-201"));
                int owned = AddRow(legacy, "Blower", ("Tag", "B-202"));
                Place(legacy, owner, drawing, 1);
                AddRow(legacy, "ACPObjectInfo", ("RowId", owner), ("ObjectType", "GNPO"));
                AddRow(legacy, "ACPObjectInfo", ("RowId", owned), ("ObjectType", "NGNPO"));
                // Only the owner's tag is registered.
                AddRow(legacy, "PnPTagRegistry", ("RowId", owner), ("Tag", "B-201"));
                // B-201 holds Role1, Owner, and B-202 holds Role2, Owned.
                AddRow(legacy, "ACPRelationships", ("RelationshipName", "AssetOwnership"), ("Role1", "Owner"), ("Role2", "Owned"), ("RowId1", owner), ("RowId2", owned));
                // Changes are accepted before the using block disposes the database, so the rows
                // are written to the file.
                legacy.AcceptChanges();
                return (owner, owned);
            }
        }

        /// <summary>
        /// Opens the project as Plant and the calling tool do: Plant's current project, then the tool's project with the
        /// ACP database (unless told not to) and the acquisition rules loaded, handing in the tool's XML cache of
        /// not-placed objects.
        /// </summary>
        public static AcpProject OpenForAcp(string projectXml, INPOUtils npoxUtils = null, bool loadAcp = true)
        {
            // Plant's current project is opened first, then the tool's project over the same XML.
            PlantApplication.OpenProject(projectXml);
            return new AcpProject(new PlantProject_(projectXml, null, null, loadAcp, true) { NPOxUtils = npoxUtils });
        }
    }

    /// <summary>The open project and its P&amp;ID part's database with the ACP database; closes Plant's project too.</summary>
    internal sealed class AcpProject : IDisposable
    {
        public AcpProject(PlantProject_ project)
        {
            Project = project;
            // The part is cast to ProjectPart_ to reach its internal database.
            Database = ((ProjectPart_)project.PnIdProjectPart).DatabaseInternal;
        }

        public PlantProject_ Project { get; }

        public PlantDatabase Database { get; }

        public ACPDatabase Acp => Database.ACPDatabaseInternal;

        public PnPDatabase Pnp => Database.PnPDatabase;

        public IClassDefinition Class(string name) => Database.GetClassDefinition(name);

        /// <summary>Adds a not-placed object of the class, graphical on the sample's drawing or not graphical on none.</summary>
        public PlantObjectId AddNpo(string className, bool onDrawing) =>
            Acp.AddNPO(Class(className), null, null, onDrawing ? SampleProject.DrawingGuid : null, onDrawing, null);

        public void Dispose()
        {
            // The tool's project is disposed before Plant's project is closed, the reverse of the
            // order in which OpenForAcp opens them.
            Project.Dispose();
            PlantApplication.CloseProject();
        }
    }
}
