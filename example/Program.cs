/*
 * Opens a Plant project and prints a readable summary of it. It reuses the Project.xml already in
 * the chosen folder, or writes a sample project there. It then prints the project header, the P&ID
 * part, the class tree (walked by recursion) and the chosen properties of every Pump object. The
 * project is disposed once printing ends.
 */
using FenroNor.AcPlant.Project;
using FenroNor.AcPlant.Tests;
using FenroNor.AcPlantCommon;

namespace FenroNor.AcPlant.Example
{
    /// <summary>
    /// Writes a small sample Plant project into a folder (the host's part), opens it with the library and prints
    /// its parts, its class tree and the properties of a few objects (the caller's part).
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            // With no argument, each run gets a new folder under the temp path, named by a GUID in
            // "N" format (32 hex digits, no hyphens), so a new sample is written every time.
            string folder = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "FenroNor.Example", Guid.NewGuid().ToString("N"));
            // A folder passed in that already holds Project.xml is opened as it is; the sample is
            // written only when that file is missing.
            string projectXml = File.Exists(Path.Combine(folder, "Project.xml")) ? Path.Combine(folder, "Project.xml") : SampleProject.Create(folder);

            using (var project = new PlantProject_(projectXml, null, null))
            {
                Console.WriteLine($"Project {project.Name} (version {project.Version}.{project.VersionMinor}, {project.AutoCADVersion}) in {project.ProjectFolder}");
                var part = project.GetProjectPart(ProjectPartType.PnId);
                Console.WriteLine($"Part {part.Name}: {part.Description}, standard {part.ProjectStandard}, database {part.GetDatabaseFile()}");

                // The direct cast throws InvalidCastException if the part's database is any other
                // type.
                var db = (Database.PlantDatabase)part.Database;
                Console.WriteLine("Classes:");
                PrintClass(db.GetRootClassDefinition(), "  ");

                Console.WriteLine("Pumps:");
                // The printed values follow this order: tag, description, flow.
                var props = new System.Collections.Specialized.StringCollection { "Tag", "Description", "Flow" };
                foreach (var id in db.GetObjectsOfClassType("Pump"))
                    Console.WriteLine($"  {string.Join(", ", db.GetObjectProperties(id, props))}  (row {id.RowId}, {db.GetObjectGuid(id)})");
            }
        }

        /// <summary>
        /// Prints one class per line, indented two spaces per level of derivation, then its derived
        /// classes depth-first.
        /// </summary>
        private static void PrintClass(IClassDefinition cls, string indent)
        {
            // Inherited properties are left out, so each property is listed only under the class
            // that declares it.
            Console.WriteLine($"{indent}{cls.Name} [{string.Join(", ", cls.Properties.Where(p => !p.IsInherited).Select(p => p.Name))}]");
            foreach (var derived in cls.GetDerivedClasses())
                PrintClass(derived, indent + "  ");
        }
    }
}
