// Stand-in for the host, AutoCAD Plant 3D: the running Plant application and its current project.
using System;
using Autodesk.ProcessPower.ProjectManager;

namespace Autodesk.ProcessPower.PlantInstance
{
    public static class PlantApplication
    {
        public static PlantProject CurrentProject { get; private set; }

        public static event Action CurrentProjectOpenedEvent;

        public static event Action CurrentProjectToBeClosedEvent;

        /// <summary>A part of the current project by name; null if there is no project or no such part.</summary>
        public static Project ProjectPart(string partName) => CurrentProject?.ProjectParts[partName];

        /// <summary>
        /// Stand-in only (in Plant the user opens the project): opens the project of a Project.xml file as the
        /// current project, closing the one before.
        /// </summary>
        public static PlantProject OpenProject(string projectXmlFile)
        {
            CloseProject();
            CurrentProject = new PlantProject(projectXmlFile);
            CurrentProjectOpenedEvent?.Invoke();
            return CurrentProject;
        }

        /// <summary>Stand-in only: closes the current project.</summary>
        public static void CloseProject()
        {
            if (CurrentProject == null)
                return;
            CurrentProjectToBeClosedEvent?.Invoke();
            CurrentProject = null;
        }
    }
}
