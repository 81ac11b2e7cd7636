/*
 * Checks the class schema of a plant database as read and edited through PlantDatabase,
 * ClassDefinition and ClassPropertyDefinition. This covers the class tree and class paths,
 * localized names from a string table, picklists, and the read-only and hidden attributes, as well
 * as adding, changing and removing classes and properties. Each test creates a sample project in a
 * temporary folder, optionally altering its PnPDatabase through a callback, and then opens it
 * either as a PlantProject_ or as a PlantDatabase on the database file. One test copies
 * definitions from a second template project, then reopens the file to show that the additions
 * were persisted.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Autodesk.ProcessPower.DataObjects;
using FenroNor.AcPlant.Database;
using FenroNor.AcPlant.Project;
using FenroNor.AcPlantCommon;

namespace FenroNor.AcPlant.Tests
{
    // J04 class schema and metadata, J05 schema editing.
    public class ClassSchemaTests
    {
        /// <summary>Pump gets a picklist column Seal (hidden), a read-only Description; the picklist tables hold two seals.</summary>
        private static void AddPicklist(PnPDatabase db)
        {
            var pump = db.Tables["Pump"];
            pump.Columns.Add(new PnPColumn("Seal", typeof(string), 64));
            var lists = new PnPTable("PnPPicklists", db.Tables["PnPBase"], false);
            lists.Columns.Add(new PnPColumn("PicklistName", typeof(string), 64));
            db.Tables.Add(lists);
            var values = new PnPTable("PnPPicklistValues", db.Tables["PnPBase"], false);
            values.Columns.Add(new PnPColumn("PicklistId", typeof(int), -1));
            values.Columns.Add(new PnPColumn("PicklistValue", typeof(string), 64));
            values.Columns.Add(new PnPColumn("PicklistValueDescription", typeof(string), 255));
            db.Tables.Add(values);
            // The new column and tables are accepted into the schema first; the attributes and
            // rows set below apply to them.
            db.AcceptSchemaChanges();
            // Together these four attributes make Seal a regular picklist column over the list
            // named Seals, and hide it. The test checks each one through IsPicklistProperty,
            // IsRegularPickListColumn, GetPicklistName and IsPropertyUserVisible.
            pump.SetColumnAttribute("Seal", "TYPE", "PnPPickListType");
            pump.SetColumnAttribute("Seal", "PICKLISTNAME", "Seals");
            pump.SetColumnAttribute("Seal", "PICKLISTTYPE", "Regular");
            pump.SetColumnAttribute("Seal", "ISHIDDEN", "True");
            // Read-only is set on EngineeringItems, not on Pump; the test expects Pump's
            // Description to report read-only through inheritance.
            db.Tables["EngineeringItems"].SetColumnAttribute("Description", "ISREADONLY", "True");
            // AddRow returns the new row id, which becomes the PicklistId that ties both values to
            // the Seals list.
            int list = SampleProject.AddRow(db, "PnPPicklists", ("PicklistName", "Seals"));
            SampleProject.AddRow(db, "PnPPicklistValues", ("PicklistId", list), ("PicklistValue", "M"), ("PicklistValueDescription", "Mechanical"));
            SampleProject.AddRow(db, "PnPPicklistValues", ("PicklistId", list), ("PicklistValue", "P"), ("PicklistValueDescription", "Packing"));
        }

        [Fact]
        public void ClassTreeAndPropertyMetadataReadThroughTheProject()
        {
            using (var folder = new TempFolder())
            {
                string xml = SampleProject.Create(folder.Path, AddPicklist);
                // The string table names the Pump class and Pump's Flow property only. Equipment
                // and Tag, which have no entry, are expected to fall back to their plain names.
                SampleProject.WriteFile(folder.Path, Path.Combine("StringTables", "en-US.xml"), XElement.Parse(
                    "<MsgList><Tables><data id=\"$$dn-Pump\">Centrifugal pump</data><data id=\"$$dn-Pump-Flow\">Flow rate</data></Tables></MsgList>"));
                using (var project = new PlantProject_(xml, null, null))
                {
                    var db = (PlantDatabase)project.PnIdProjectPart.Database;
                    var root = db.GetRootClassDefinition();
                    // Only the top-level classes under the root are listed, in this order.
                    Assert.Equal(new[] { "EngineeringItems", "NonEngineeringItems", "PipeLineGroup" }, root.GetDerivedClasses().Select(c => c.Name));
                    var pump = (ClassDefinition)db.GetClassDefinition("Pump");
                    // The class path runs from the top-level class down to Pump itself and does
                    // not include the root.
                    Assert.Equal(new[] { "EngineeringItems", "Equipment", "Pump" }, pump.GetClassPath().Cast<string>());
                    Assert.True(pump.IsKindOf("Equipment") && !pump.IsAbstract && db.GetClassDefinition("Equipment").IsAbstract);

                    Assert.Equal("Centrifugal pump", db.GetLocalizedClassDisplayName("Pump"));
                    // A second PlantDatabase built over the same PnPDatabase, with a standard type
                    // and part name but no project folder, still resolves the localized class
                    // name.
                    using (var shared = new PlantDatabase(db.PnPDatabase, StandardType.ISA_S5A_1984, null, "PnId"))
                        Assert.Equal("Centrifugal pump", shared.GetLocalizedClassDisplayName("Pump"));
                    Assert.Equal("Equipment", db.GetLocalizedClassDisplayName("Equipment"));
                    Assert.Equal("Flow rate", ((ClassPropertyDefinition)pump.GetProperty("Flow")).LocalizedDisplayName);
                    Assert.Equal("Tag", db.GetLocalizedClassPropertyDisplayName("Pump", "Tag"));
                    // Tag is defined on a base class, so Pump reports it as inherited.
                    Assert.True(((ClassPropertyDefinition)pump.GetProperty("Tag")).IsInherited);

                    var seals = db.GetPickListValues("Pump", "Seal");
                    Assert.Equal(new[] { "M:Mechanical", "P:Packing" }, seals.Select(s => s.Value + ":" + s.Description));
                    // A Regular picklist accepts new values.
                    Assert.True(seals.AcceptNewValues && db.IsPicklistProperty("Pump", "Seal") && pump.IsRegularPickListColumn(pump.GetProperty("Seal")));
                    Assert.Equal("Seals", pump.GetPicklistName(pump.GetProperty("Seal")));

                    Assert.True(db.IsPropertyReadOnly("Pump", "Description"));
                    Assert.False(db.IsPropertyReadOnly("Pump", "Flow"));
                    Assert.False(db.IsPropertyUserVisible("Pump", "Seal"));
                    Assert.True(db.IsPropertyUserVisible("Pump", "Flow"));
                    // Flow is typed as double in the sample schema.
                    Assert.Equal(typeof(double), db.GetClassPropertyDataType("Pump", "Flow"));
                }
            }
        }

        [Fact]
        public void NewClassAndPropertyAreReadBackAfterReopening()
        {
            using (var folder = new TempFolder())
            using (var template = new TempFolder())
            {
                // The template project only supplies the Compressor definition with its Stages
                // property; it is copied into the second, unmodified project below.
                SampleProject.Create(template.Path, db =>
                {
                    SampleProject.AddClass(db, "Compressor", "Equipment", "Compressor", false, "Stages");
                    db.AcceptSchemaChanges();
                });
                SampleProject.Create(folder.Path);
                string file = Path.Combine(folder.Path, SampleProject.DatabaseFile);
                using (var source = new PlantDatabase(Path.Combine(template.Path, SampleProject.DatabaseFile), null, SampleProject.Name, "PnId", template.Path, null, null))
                using (var db = new PlantDatabase(file, null, SampleProject.Name, "PnId", folder.Path, null, null))
                {
                    var compressor = source.GetClassDefinition("Compressor");
                    ((ClassDefinition)db.GetClassDefinition("Equipment")).AddNewClass(compressor);
                    var added = (ClassDefinition)db.GetClassDefinition("Compressor");
                    added.AddNewProperty(compressor.GetProperty("Stages"));
                    // The special column is created on the new Compressor table and committed by
                    // AcceptSchemaChanges, and its type comes back as string.
                    var special = AcPlant.CreateSpecialColumn(db.PnPDatabase.Tables["Compressor"], "PT_ObjectType");
                    db.PnPDatabase.AcceptSchemaChanges();
                    Assert.Equal(typeof(string), special.ColumnType);
                }
                // Reopening the same file shows that the class, its base, the property and the
                // special column's read-only and hidden state were all stored.
                using (var db = new PlantDatabase(file, null, SampleProject.Name, "PnId", folder.Path, null, null))
                {
                    var compressor = db.GetClassDefinition("Compressor");
                    Assert.Equal("Equipment", compressor.BaseClass.Name);
                    Assert.NotNull(compressor.GetProperty("Stages"));
                    Assert.True(db.IsPropertyReadOnly("Compressor", "PT_ObjectType"));
                    Assert.False(db.IsPropertyUserVisible("Compressor", "PT_ObjectType"));
                }
            }
        }

        [Fact]
        public void PropertyAddedBeforeDerivedClassesAreReadShowsOnceInThem()
        {
            using (var folder = new TempFolder())
            using (var template = new TempFolder())
            {
                // Here Stages is added on EngineeringItems, above Pump, and none of the derived
                // classes has been read yet.
                SampleProject.Create(template.Path, db => SampleProject.AddClass(db, "Compressor", "Equipment", "Compressor", false, "Stages"));
                SampleProject.Create(folder.Path);
                using (var source = new PlantDatabase(Path.Combine(template.Path, SampleProject.DatabaseFile), null, SampleProject.Name, "PnId", template.Path, null, null))
                using (var db = new PlantDatabase(Path.Combine(folder.Path, SampleProject.DatabaseFile), null, SampleProject.Name, "PnId", folder.Path, null, null))
                {
                    ((ClassDefinition)db.GetClassDefinition("EngineeringItems")).AddNewProperty(source.GetClassDefinition("Compressor").GetProperty("Stages"));
                    // Pump must list Stages exactly once among AllProperties, not once per level
                    // of the hierarchy.
                    Assert.Single(db.GetClassDefinition("Pump").AllProperties, p => p.Name == "Stages");
                }
            }
        }
    
        [Fact]
        public void ClassAndPropertyAttributesAreSetRemovedAndClassesRemoved()
        {
            using (var folder = new TempFolder())
            {
                SampleProject.Create(folder.Path);
                using (var db = new PlantDatabase(Path.Combine(folder.Path, SampleProject.DatabaseFile), null, SampleProject.Name, "PnId", folder.Path, null, null))
                {
                    var pump = (ClassDefinition)db.GetClassDefinition("Pump");
                    var flow = (ClassPropertyDefinition)pump.GetProperty("Flow");
                    // Class and property attributes are set through their properties; the
                    // assertions read them back through both the database and the definitions.
                    pump.DisplayName = "Process pump";
                    pump.TagFormatName = "PumpTag";
                    pump.HasFlowDirection = true;
                    flow.ReadOnly = flow.Hidden = true;
                    flow.Description = "m3/h";
                    flow.DisplayName = "Flow rate";
                    Assert.Equal(("Process pump", "PumpTag", true, "Flow rate"), (db.GetLocalizedClassDisplayName("Pump"), pump.TagFormatName, pump.HasFlowDirection, flow.LocalizedDisplayName));
                    Assert.True(db.IsPropertyReadOnly("Pump", "Flow") && !db.IsPropertyUserVisible("Pump", "Flow") && flow.Description == "m3/h");
                    // Each Remove or Delete call clears one attribute. Read-only goes back to
                    // false, hidden to visible, and Description and TagFormatName to null.
                    flow.RemoveReadOnlyAttribute();
                    flow.RemoveHiddenAttribute();
                    flow.RemoveDescriptionAttribute();
                    pump.DeleteTagFormatNameClassAttribute();
                    Assert.True(!db.IsPropertyReadOnly("Pump", "Flow") && db.IsPropertyUserVisible("Pump", "Flow") && flow.Description == null && pump.TagFormatName == null);

                    var equipment = (ClassDefinition)db.GetClassDefinition("Equipment");
                    // Equipment reports Flow, which comes from the sample Pump class, as in use,
                    // and an unknown Speed as not.
                    Assert.True(equipment.IsPropertyNameInUse("Flow", true));
                    Assert.False(equipment.IsPropertyNameInUse("Speed", true));
                    // Adding the existing Pump class under NonEngineeringItems is rejected with
                    // AcPlantException.
                    Assert.Throws<AcPlantException>(() => ((ClassDefinition)db.GetClassDefinition("NonEngineeringItems")).AddNewClass(pump));
                    // RemoveProperty returns false for the inherited Tag. For Pump's own Flow it
                    // returns true, and Flow is then gone from both the database and the
                    // definition.
                    Assert.False(pump.RemoveProperty(pump.GetProperty("Tag")));
                    Assert.True(pump.RemoveProperty(flow) && !db.IsClassPropertyDefined("Pump", "Flow") && pump.GetProperty("Flow") == null);
                    // Removing Equipment also removes its derived class Pump.
                    Assert.True(db.RemoveClassDefinition("Equipment"));
                    Assert.False(db.IsClassDefined("Pump") || db.IsClassDefined("Equipment"));
                }
            }
        }
    }
}
