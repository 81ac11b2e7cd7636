// Stand-in for the host, AutoCAD Plant 3D: the application's events that the ribbon listens to.
using System.Windows.Interop;

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static partial class Application
    {
        /// <summary>Raised by the host before a system variable changes.</summary>
        public static event SystemVariableChangingEventHandler SystemVariableChanging;

        /// <summary>Raised by the host for each window message before AutoCAD handles it.</summary>
        public static event PreTranslateMessageEventHandler PreTranslateMessage;
    }
}

namespace Autodesk.AutoCAD.ApplicationServices
{
    public delegate void SystemVariableChangingEventHandler(object sender, SystemVariableChangingEventArgs e);

    public class SystemVariableChangingEventArgs : EventArgs
    {
        public SystemVariableChangingEventArgs(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public delegate void PreTranslateMessageEventHandler(object sender, PreTranslateMessageEventArgs e);

    public class PreTranslateMessageEventArgs : EventArgs
    {
        public PreTranslateMessageEventArgs(MSG message)
        {
            Message = message;
        }

        public MSG Message { get; }

        /// <summary>Set by a listener that handled the message, so the host does not.</summary>
        public bool Handled { get; set; }
    }
}
