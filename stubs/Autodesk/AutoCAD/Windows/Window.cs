// Stand-in for the host, AutoCAD Plant 3D: the main window's place and size, and the line type dialog.
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.Windows
{
    public class Window
    {
        internal Window()
        {
        }

        /// <summary>The window's place on screen in device-independent units; a test may set it.</summary>
        public System.Windows.Point DeviceIndependentLocation { get; set; }

        /// <summary>The window's size in device-independent units; a test may set it.</summary>
        public System.Windows.Size DeviceIndependentSize { get; set; }
    }

    /// <summary>The line type selection dialog. No one is there to choose: the stand-in's user accepts the line type offered.</summary>
    public class LinetypeDialog
    {
        public ObjectId Linetype { get; set; }

        public DialogResult ShowDialog() => DialogResult.OK;
    }
}
