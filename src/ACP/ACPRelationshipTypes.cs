using System.IO;

using Autodesk.ProcessPower.DataObjects;
using FenroNor.AcPlant.Project;
using FenroNor.AcPlantCommon;
using FenroNor.AcPlantCommon.ACP;
using FenroNor.BelvoVia.ACP;

namespace FenroNor.AcPlant.ACP
{
  /// <summary>
  /// The relationship types (owner class, owned class) allowed between not-placed objects of a project part.
  /// They are kept in the ACPRelationshipTypes table of an (older) ACP database, or else in the project's
  /// relationship types template file (ACPlantTools folder of the project), or else in the default template
  /// shipped beside the tools.
  /// </summary>
  public class ACPRelationshipTypes : IACPRelationshipTypes
  {
    private const string TableName = "ACPRelationshipTypes";

    /// <summary>
    /// Gets the loader of the relationship types.
    /// </summary>
    public static ACPRelationshipTypes Instance { get; } = new ACPRelationshipTypes();

    /// <summary>
    /// Gets the default P&amp;ID relationship types template shipped beside the tools.
    /// </summary>
    public string TemplatePidRelationshipTypesFileName => Path.Combine(ToolsFolder, "ACPPidRelationshipTypes.xml");

    /// <summary>
    /// Gets the default Plant 3D relationship types template shipped beside the tools.
    /// </summary>
    public string TemplateP3dRelationshipTypesFileName => Path.Combine(ToolsFolder, "ACPP3dRelationshipTypes.xml");

    public bool HasRelationshipTypes => RelationshipTypes.Count > 0;

    public List<ACPRelationshipType> RelationshipTypes { get; private set; } = new List<ACPRelationshipType>();

    public bool IsRelationshipTypeDefined(string owner, string owned)
    {
      // Both names are compared ignoring case.
      return RelationshipTypes.Any(t => string.Equals(t.Owner, owner, StringComparison.OrdinalIgnoreCase)
                                     && string.Equals(t.Owned, owned, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Gets the project's own relationship types template of a part, or null when the project has none.
    /// </summary>
    public string ProjectRelationshipTypesTemplateFile(ProjectPartType partType)
    {
      string projectFolder = PlantProject_.ProjectFolderPath;
      if (string.IsNullOrEmpty(projectFolder))
        return null;

      // The project copy must carry the same file name as the default template of the part.
      string fileName = Path.Combine(projectFolder, "ACPlantTools", Path.GetFileName(DefaultTemplateFile(partType)));
      return File.Exists(fileName) ? fileName : null;
    }

    /// <summary>
    /// Loads the relationship types of a part: from the database's ACPRelationshipTypes table when it has one,
    /// otherwise from the project's template file, otherwise from the default template.
    /// </summary>
    public ACPRelationshipTypes Load(ProjectPartType partType, PnPDatabase pnpDatabase)
    {
      // Each call returns a new object, and the list of this instance, including Instance, is left
      // unchanged.
      var types = new ACPRelationshipTypes();
      // The table wins whenever it exists, even with no rows: an empty table gives an empty list
      // and no template file is read.
      if (pnpDatabase != null && pnpDatabase.Tables.Contains(TableName))
      {
        // Owner or Owned cells that are not strings, such as DBNull, become null through "as".
        foreach (PnPRow row in pnpDatabase.Tables[TableName].Select())
          types.RelationshipTypes.Add(new ACPRelationshipType { Owner = row["Owner"] as string, Owned = row["Owned"] as string });
        return types;
      }

      // A project template takes precedence over the default one. When neither file exists the
      // list stays empty and HasRelationshipTypes is false.
      string fileName = ProjectRelationshipTypesTemplateFile(partType) ?? DefaultTemplateFile(partType);
      if (fileName != null && File.Exists(fileName))
        types.RelationshipTypes = ACPRelationshipTypesTemplate.FromXml(fileName).RelationshipTypes;
      return types;
    }

    private string DefaultTemplateFile(ProjectPartType partType)
    {
      return partType == ProjectPartType.P3d ? TemplateP3dRelationshipTypesFileName : TemplatePidRelationshipTypesFileName;
    }

    /// <summary>
    /// Default templates are resolved from the folder of this assembly, not from the working
    /// directory.
    /// </summary>
    private static string ToolsFolder => Path.GetDirectoryName(typeof(ACPRelationshipTypes).Assembly.Location);
  }
}
