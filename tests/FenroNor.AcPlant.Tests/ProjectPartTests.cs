using System.IO;
using System.Linq;
using System.Xml.Linq;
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
                    SampleProject.AddRow(db, "PnPDrawings", ("PnPDrawingGuid", Drawing2Guid), ("Dwg Name", "PID002.dwg"), ("PnPRelativePath", "PID DWG/Area 1/PID002.dwg"),
                        ("PnPType", "DWG"), ("PnPParentGuid", FolderGuid.ToLower()));
                });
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
                    var top = part.GetDrawingsAndFolders().ChildItems;
                    var area = top.OfType<FolderProjectItem>().Single();
                    Assert.Equal("Area 1", area.Name);
                    Assert.Equal(Path.Combine(folder.Path, "PID DWG", "Area 1", "PID002.dwg"), ((DrawingFileProjectItem)area.ChildItems.Single()).ResolvedFileName);
                    var drawings = part.GetDrawings();
                    Assert.Equal(new[] { "PID001.dwg", "PID002.dwg" }, drawings.Select(d => d.DrawingTitle).OrderBy(t => t));
                    Assert.Equal(Path.Combine(folder.Path, "PID DWG", "PID001.dwg"), drawings.Single(d => d.Id == SampleProject.DrawingGuid).ResolvedFileName);

                    var report = part.GetReports().Single();
                    Assert.Equal(("Pumps", true, Path.Combine(folder.Path, "Reports", "Pumps.xml")), (report.Name, report.IsSystem, report.ResolvedFileName));
                    var view = part.GetCustomViews().Single();
                    Assert.Equal(("By tag", true, "7", "Pump", "Tag"), (view.Name, view.IsDrawingScope, view.Id, view.Levels[0].ObjectName, view.Levels[0].Property));

                    var rules = part.DatabaseInternal.ProjectRules;
                    var rule = (AcquisitionRule)rules.AcquisitionRules.Single();
                    var op = (RuleOperator.DrawingPropertyOperator)rule.Operator;
                    Assert.Equal(("Pump", "Description", true, "General", "Title"), (rule.ClassName, rule.ColumnName, rule.NotOverridable, op.CategoryName, op.PropertyName));
                    var trigger = (Trigger)rules.Triggers.Single();
                    Assert.Equal(("PumpDescription", TriggerAction.Update, TriggerTarget.Related), (trigger.RuleName, trigger.Action, trigger.Target));
                }
            }
        }
    }
}
