// Stand-in for the host, AutoCAD Plant 3D: the editor's view, selection and screen updates, recorded for the caller to read.
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput
{
    public partial class Editor
    {
        private ViewTableRecord _currentView;

        /// <summary>Stand-in record: the objects last given to <see cref="SetImpliedSelection"/>.</summary>
        public ObjectId[] ImpliedSelection { get; private set; } = new ObjectId[0];

        /// <summary>Stand-in record: the screen updates asked for ("Regen", "ApplyCurDwgLayerTableChanges"), in order.</summary>
        public List<string> ScreenUpdates { get; } = new List<string>();

        /// <summary>A copy of the current view; a new drawing's shows the unit square around the origin.</summary>
        public ViewTableRecord GetCurrentView() => Copy(_currentView ?? new ViewTableRecord { CenterPoint = new Point2d(0, 0), Height = 1, Width = 1 });

        public void SetCurrentView(ViewTableRecord value)
        {
            _currentView = Copy(value);
        }

        public void SetImpliedSelection(ObjectId[] selectedObjects)
        {
            ImpliedSelection = (ObjectId[])selectedObjects.Clone();
        }

        public void Regen()
        {
            ScreenUpdates.Add(nameof(Regen));
        }

        /// <summary>What was written to the command line, in order.</summary>
        public List<string> Messages { get; } = new List<string>();

        public void WriteMessage(string message)
        {
            Messages.Add(message);
        }

        public void ApplyCurDwgLayerTableChanges()
        {
            ScreenUpdates.Add(nameof(ApplyCurDwgLayerTableChanges));
        }

        private static ViewTableRecord Copy(ViewTableRecord view) => new ViewTableRecord
        {
            CenterPoint = view.CenterPoint,
            Height = view.Height,
            Width = view.Width,
            ViewDirection = view.ViewDirection,
            Target = view.Target,
            ViewTwist = view.ViewTwist,
        };
    }
}
