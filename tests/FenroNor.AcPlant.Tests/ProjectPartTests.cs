/*
 * Builds sample projects whose P&ID part holds extra content, opens them through PlantProject_ and
 * checks what ProjectPart_ reads back. Rows added in the setup callback of SampleProject.Create go
 * into the database before the project opens, and elements passed to AddToPart go into the part
 * file. The tests cover drawing folders, reports, data views, acquisition rules and triggers. They
 * also cover skipping unreadable rules and triggers, refusing a malformed part file, drawing and
 * project properties that survive a reopen, and the misc part with its add and remove events and
 * the move of tool settings into a zip.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Autodesk.ProcessPower.DataObjects;
using FenroNor.AcPlant.Database;
using FenroNor.AcPlant.Project;
using FenroNor.AcPlantCommon;
using FenroNor.BelvoVia.Project;
using FenroNor.BelvoViaCommon;
using FenroNor.PlantToolsCommon;

namespace FenroNor.AcPlant.Tests
{
    // J02 part contents, J12 drawing and project properties, J13 misc files.
    public class ProjectPartTests
    {
        /// <summary>
        /// Fixed GUIDs let the second drawing row name the folder row as its parent.
        /// </summary>
        private const string FolderGuid = "6B0C7B7E-1111-4C7E-9C5E-0A1B2C3D4E5F";
        private const string Drawing2Guid = "6B0C7B7E-2222-4C7E-9C5E-0A1B2C3D4E5F";

        [Fact]
        public void PartListsDrawingsFoldersReportsViewsRulesAndTriggers()
        {
            using (var folder = new TempFolder())
            {
                string xml = SampleProject.Create(folder.Path, db =>
                {
                    SampleProject.AddRow(db, "PnPDrawings", ("PnPDrawingGuid", FolderGuid), ("Dwg Name", "Area 1"), ("Path", "PID DWG/Area 1"), ("PnPType", "FOLDER"));
                    // The parent GUID is stored lowercased while the folder row's own GUID is
                    // uppercase, so the tree is expected to match parents without regard to case.
                    SampleProject.AddRow(db, "PnPDrawings", ("PnPDrawingGuid", Drawing2Guid), ("Dwg Name", "PID002.dwg"), ("PnPRelativePath", "PID DWG/Area 1/PID002.dwg"),
                        ("PnPType", "DWG"), ("PnPParentGuid", FolderGuid.ToLower()));
                });
                // Each element added to the part file here is read back by a different getter
                // below: reports, custom views, rules and triggers.
                SampleProject.AddToPart(folder.Path,
                    new XElement("ReportQueryFiles", new XElement("ReportFile", new XAttribute("name", "Pumps"), new XAttribute("isSystem", "True"),
                        new XAttribute("relativeFileName", "Reports/Pumps.xml"))),
                    new XElement("ProjectDataViews", new XElement("ProjectDataView", new XAttribute("name", "By tag"), new XAttribute("scope", "Drawing"), new XAttribute("id", "7"),
                        new XElement("Levels", new XElement("ProjectDataViewLevel", new XAttribute("object", "Pump"), new XAttribute("property", "Tag"))))),
                    SampleProject.Rules(("Pump", "Description")),
                    new XElement("ProjectTriggers", new XElement("PnPTrigger", new XElement("Name", "OnTitle"), new XElement("RuleName", "PumpDescription"),
                        new XElement("TableName", "PnPDrawings"), new XElement("Action", "Update"), new XElement("Target", "Related"))));

                using (var project = new PlantProject_(xml, null, null, false, true))
                {
                    var part = (ProjectPart_)project.PnIdProjectPart;
                    // The new folder is the only folder at the top level. PID002.dwg is not at the
                    // top level because its parent GUID places it under that folder.
                    var top = part.GetDrawingsAndFolders().ChildItems;
                    var area = top.OfType<FolderProjectItem>().Single();
                    Assert.Equal("Area 1", area.Name);
                    // ResolvedFileName joins the project folder with the row's forward-slash
                    // relative path. For example, "PID DWG/Area 1/PID002.dwg" becomes folder, "PID
                    // DWG", "Area 1", "PID002.dwg" joined with the platform separator.
                    Assert.Equal(Path.Combine(folder.Path, "PID DWG", "Area 1", "PID002.dwg"), ((DrawingFileProjectItem)area.ChildItems.Single()).ResolvedFileName);
                    var drawings = part.GetDrawings();
                    // GetDrawings flattens the tree, returning the base sample drawing and the one
                    // inside the folder. The titles are sorted because their order is not part of
                    // the contract.
                    Assert.Equal(new[] { "PID001.dwg", "PID002.dwg" }, drawings.Select(d => d.DrawingTitle).OrderBy(t => t));
                    Assert.Equal(Path.Combine(folder.Path, "PID DWG", "PID001.dwg"), drawings.Single(d => d.Id == SampleProject.DrawingGuid).ResolvedFileName);

                    var report = part.GetReports().Single();
                    // The attribute text "True" becomes IsSystem true, and relativeFileName
                    // resolves against the project folder in the same way as drawings.
                    Assert.Equal(("Pumps", true, Path.Combine(folder.Path, "Reports", "Pumps.xml")), (report.Name, report.IsSystem, report.ResolvedFileName));
                    var view = part.GetCustomViews().Single();
                    // A scope of "Drawing" reads as IsDrawingScope true, and the id stays the
                    // string "7". Each level pairs a class with one of its properties.
                    Assert.Equal(("By tag", true, "7", "Pump", "Tag"), (view.Name, view.IsDrawingScope, view.Id, view.Levels[0].ObjectName, view.Levels[0].Property));

                    // DatabaseInternal.ProjectRules holds the rules and triggers parsed from the
                    // part file.
                    var rules = part.DatabaseInternal.ProjectRules;
                    var rule = (AcquisitionRule)rules.AcquisitionRules.Single();
                    var op = (RuleOperator.DrawingPropertyOperator)rule.Operator;
                    // The one rule built by SampleProject.Rules for Pump.Description takes its
                    // value from the drawing property Title in category General and is marked not
                    // overridable.
                    Assert.Equal(("Pump", "Description", true, "General", "Title"), (rule.ClassName, rule.ColumnName, rule.NotOverridable, op.CategoryName, op.PropertyName));
                    var trigger = (Trigger)rules.Triggers.Single();
                    // The Action and Target texts are parsed into enum values, and the trigger
                    // names its rule by RuleName.
                    Assert.Equal(("PumpDescription", TriggerAction.Update, TriggerTarget.Related), (trigger.RuleName, trigger.Action, trigger.Target));
                }
            }
        }
    
        [Fact]
        public void UnreadableRulesAndTriggersAreSkippedAndABrokenPartFileRefused()
        {
            using (var folder = new TempFolder())
            {
                string xml = SampleProject.Create(folder.Path);
                // This trigger differs from the readable one in table name, action and target. It
                // must be dropped during loading without failing the open.
                SampleProject.AddToPart(folder.Path, SampleProject.Rules(("Pump", "Description")),
                    new XElement("ProjectTriggers", new XElement("PnPTrigger", new XElement("Name", "Bad"), new XElement("RuleName", "PumpDescription"),
                        new XElement("TableName", "Pump"), new XElement("Action", "Rename"), new XElement("Target", "Self"))));
                var part = XDocument.Load(Path.Combine(folder.Path, SampleProject.PartFile));
                // Without its NotOverridable element the rule can no longer be read, so it is
                // skipped as well, yet the project still opens.
                part.Descendants("NotOverridable").Single().Remove();
                part.Save(Path.Combine(folder.Path, SampleProject.PartFile));
                using (var project = new PlantProject_(xml, null, null, false, true))
                {
                    var rules = ((ProjectPart_)project.PnIdProjectPart).DatabaseInternal.ProjectRules;
                    Assert.Empty(rules.AcquisitionRules);
                    Assert.Empty(rules.Triggers);
                }
                // An unclosed root element is not well-formed XML. Unlike a bad rule or trigger,
                // this aborts the whole open with UnexpectedError.
                File.WriteAllText(Path.Combine(folder.Path, SampleProject.PartFile), "<ProjectPart>");
                Assert.Equal(ErrorType.UnexpectedError, Assert.Throws<AcPlantException>(() => new PlantProject_(xml, null, null)).ErrorType);
            }
        }

        /// <summary>Drawing properties Title (General) and Area (Plant), project properties Project_Name and Client, their categories.</summary>
        private static void AddProperties(PnPDatabase db)
        {
            var drawings = db.Tables["PnPDrawings"];
            // New PnPDrawings columns are what become drawing properties.
            drawings.Columns.Add(new PnPColumn("Title", typeof(string), 255));
            drawings.Columns.Add(new PnPColumn("Area", typeof(string), 255));
            SampleProject.AddClass(db, "PnPDrawingCategories", "PnPBase", "Drawing categories", false, "CategoryName", "DisplayName");
            SampleProject.AddClass(db, "PnPProjectCategories", "PnPBase", "Project categories", false, "CategoryName", "DisplayName");
            var project = SampleProject.AddClass(db, "PnPProject", "PnPBase", "Project", false, "Project_Name", "Client");
            // The attributes and rows below refer to the new columns and tables, so the schema
            // changes are accepted first.
            db.AcceptSchemaChanges();
            // The DRAWINGCATEGORY attribute puts Area in the Plant category, which the test later
            // reads as area.Category.
            drawings.SetColumnAttribute("Area", "DRAWINGCATEGORY", "Plant");
            foreach (var column in new[] { "Project_Name", "Client" })
            {
                // PROJECTCATEGORY and PROJECTPROPERTY make each column a project property under
                // General. The display name swaps underscores for spaces, so Project_Name shows as
                // "Project Name" while Client is unchanged.
                project.SetColumnAttribute(column, "PROJECTCATEGORY", "General");
                project.SetColumnAttribute(column, "PROJECTPROPERTY", column);
                project.SetColumnAttribute(column, PnPDatabase.DisplayNameAttribute, column.Replace("_", " "));
            }
            // Category rows map each category name to its display name, so Plant displays as
            // "Plant data".
            SampleProject.AddRow(db, "PnPDrawingCategories", ("CategoryName", "General"), ("DisplayName", "General"));
            SampleProject.AddRow(db, "PnPDrawingCategories", ("CategoryName", "Plant"), ("DisplayName", "Plant data"));
            SampleProject.AddRow(db, "PnPProjectCategories", ("CategoryName", "General"), ("DisplayName", "General"));
            // Only Project_Name gets a value, so Client starts empty until the test sets it.
            SampleProject.AddRow(db, "PnPProject", ("Project_Name", SampleProject.Name));
        }

        [Fact]
        public void DrawingAndProjectPropertiesAreSetAndReadBack()
        {
            using (var folder = new TempFolder())
            {
                string xml = SampleProject.Create(folder.Path, AddProperties);
                using (var project = new PlantProject_(xml, null, null))
                {
                    var drawing = ((ProjectPart_)project.PnIdProjectPart).GetDrawingProperties(SampleProject.DrawingGuid);
                    // The drawing categories come back in this order, each with the display name
                    // from its category row.
                    Assert.Equal(new[] { "General:General", "Plant:Plant data" }, drawing.GetCategories().Select(c => c.Name + ":" + c.DisplayName));
                    var area = drawing.GetProperties().Single(p => p.Name == "Area");
                    Assert.Equal("Plant", area.Category);
                    // Dwg Name is an existing PnPDrawings column and is reported as read-only,
                    // unlike the added Area column.
                    Assert.True(drawing.GetProperties().Single(p => p.Name == "Dwg Name").IsReadOnly);
                    // This value is only checked after the project is reopened, which shows it was
                    // written to the database.
                    drawing.SetPropertyValue(area, "Unit 100");

                    var properties = project.GetProjectProperties();
                    Assert.Equal("General", properties.GetCategories().Single().Name);
                    var client = properties.GetProperties().Single(p => p.Name == "Client");
                    // Client keeps its name as display name and is editable, while Project_Name is
                    // read-only.
                    Assert.Equal(("Client", false), (client.DisplayName, client.IsReadOnly));
                    Assert.True(properties.GetProperties().Single(p => p.Name == "Project_Name").IsReadOnly);
                    properties.SetPropertyValue(client, "ACME");
                }
                // A second PlantProject_ on the same Project.xml shows that both SetPropertyValue
                // calls were persisted, not only held in memory.
                using (var project = new PlantProject_(xml, null, null))
                {
                    // GetDrawingProperty takes the drawing GUID, the category and the property
                    // name.
                    Assert.Equal("Unit 100", ((ProjectPart_)project.PnIdProjectPart).GetDrawingProperty(SampleProject.DrawingGuid, "Plant", "Area"));
                    Assert.Equal("PID001.dwg", ((ProjectPart_)project.PnIdProjectPart).GetDrawingProperties(SampleProject.DrawingGuid).GetPropertyValue("Dwg Name"));
                    Assert.Equal(("ACME", SampleProject.Name), (project.GetProjectProperties().GetPropertyValue("General", "Client"),
                        project.GetProjectProperties().GetPropertyValue("General", "Project_Name")));
                }
            }
        }
    
        [Fact]
        public void MiscFilesAreRegisteredRemovedAndSettingsMigratedToTheZip()
        {
            using (var folder = new TempFolder())
            {
                string xml = SampleProject.Create(folder.Path);
                // AddMiscPart gives the project the misc part that MiscUtilsExe and
                // MiscProjectPart work with.
                SampleProject.AddMiscPart(folder.Path);
                string spec = SampleProject.WriteFile(folder.Path, Path.Combine("Docs", "Spec.xml"), new XElement("Spec"));
                // The files under ACPlantTools are the settings that MigrateToZip moves. The .bak
                // file in a subfolder serves to show that the whole folder is removed.
                string formats = SampleProject.WriteFile(folder.Path, Path.Combine("ACPlantTools", "PIDTagFormats.xml"), new XElement("PIDTagFormats"));
                string backup = SampleProject.WriteFile(folder.Path, Path.Combine("ACPlantTools", "Old", "PIDTagFormats.xml.bak"), new XElement("PIDTagFormats"));
                var events = new List<FilesInMiscEventArgs>();
                // The handler collects event args so the order of add and remove events can be
                // checked after the project closes.
                AcPlant.FilesInMiscEventHandler handler = (sender, e) => events.Add(e);
                AcPlant.FilesInMiscEvent += handler;
                using (var project = new PlantProject_(xml, null, null))
                {
                    var misc = new MiscUtilsExe(project);
                    misc.AddFile(spec);
                    AcPlant.RaiseAddFilesInMiscEvent(spec);
                    Assert.True(misc.ExistsInMisc(spec));
                    // Registering Docs/Spec.xml creates a FOLDER row named Docs and a MISC row
                    // named Spec.xml whose PnPParentGuid is the folder row's GUID.
                    var rows = ((PlantDatabase)project.MiscProjectPart.Database).PnPDatabase.Tables["PnPDrawings"].Select();
                    var docs = rows.Single(r => (string)r["PnPType"] == "FOLDER");
                    Assert.Equal(("Docs", "Spec.xml", docs["PnPDrawingGuid"]), (docs["Dwg Name"], rows.Single(r => (string)r["PnPType"] == "MISC")["Dwg Name"],
                        rows.Single(r => (string)r["PnPType"] == "MISC")["PnPParentGuid"]));

                    misc.RemoveFile(spec);
                    AcPlant.RaiseRemoveFilesFromMiscEvent(new List<string> { spec });
                    // After the file is removed, ExistsInMisc reports false for the same path.
                    Assert.False(misc.ExistsInMisc(spec));

                    // Migration puts PIDTagFormats.xml into the project zip and registers the zip
                    // as a misc file. It then deletes the ACPlantTools folder with its backup
                    // subfolder.
                    misc.MigrateToZip();
                    // PTZipFileManager finds the zip from the project folder alone.
                    var zip = new PTZipFileManager(folder.Path);
                    Assert.True(misc.ExistsInMisc(zip.GetZipFilePath()));
                    Assert.True(zip.FileExists(formats));
                    Assert.False(File.Exists(formats) || File.Exists(backup) || Directory.Exists(Path.Combine(folder.Path, "ACPlantTools")));
                }
                // FilesInMiscEvent is reached through the type, so the handler is removed to keep
                // later tests from adding to this list.
                AcPlant.FilesInMiscEvent -= handler;
                // Exactly two events are expected, an add and then a remove, each naming only
                // spec.
                Assert.Equal(new[] { (spec, false), (spec, true) }, events.Select(e => (e.FilePaths.Single(), e.IsRemove)));
            }
        }
    }
}
