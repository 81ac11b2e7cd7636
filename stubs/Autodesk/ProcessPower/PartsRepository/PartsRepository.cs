// Stand-in for the host, AutoCAD Plant 3D: parts repositories (a Plant database of parts) and the spec manager that opens a spec's.
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.PlantInstance;

namespace Autodesk.ProcessPower.PartsRepository
{
    /// <summary>A repository of parts kept in a Plant database.</summary>
    public class PartsRepository : IDisposable
    {
        private readonly bool _ownsDatabase;

        protected PartsRepository(PnPDatabase database, bool ownsDatabase)
        {
            Database = database;
            _ownsDatabase = ownsDatabase;
        }

        public PnPDatabase Database { get; }

        /// <summary>The repository over an open Plant database, which stays its owner's.</summary>
        public static PartsRepository AttachedRepository(PnPDatabase database, bool readOnly) => new PartsRepository(database, false);

        public void Dispose()
        {
            if (_ownsDatabase)
            {
                Database.Dispose();
            }
        }
    }
}

namespace Autodesk.ProcessPower.PartsRepository.Specification
{
    /// <summary>A pipe spec: the parts repository of a spec sheet (.pspx).</summary>
    public class PipePartSpecification : PartsRepository
    {
        internal PipePartSpecification(PnPDatabase database)
            : base(database, true)
        {
        }
    }

    public class SpecManager
    {
        private static readonly SpecManager Instance = new SpecManager();
        private readonly Dictionary<string, PipePartSpecification> _specs = new Dictionary<string, PipePartSpecification>(StringComparer.OrdinalIgnoreCase);

        public static SpecManager GetSpecManager() => Instance;

        /// <summary>The spec of that name: the spec sheet "&lt;name&gt;.pspx" in the current project's "Spec Sheets" folder, opened once.</summary>
        public PipePartSpecification GetRepository(string specName)
        {
            var path = Path.Combine(PlantApplication.CurrentProject.ProjectFolderPath, "Spec Sheets", specName + ".pspx");
            if (!_specs.TryGetValue(path, out var spec))
            {
                spec = new PipePartSpecification(PnPDatabase.Open(path));
                _specs.Add(path, spec);
            }

            return spec;
        }
    }
}
