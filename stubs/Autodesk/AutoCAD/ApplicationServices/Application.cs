// Stand-in for the host, AutoCAD Plant 3D: the application's system variables and documents, in memory.
using System;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static partial class Application
    {
        private static readonly Dictionary<string, object> SystemVariables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();

        public static event SystemVariableChangedEventHandler SystemVariableChanged;

        public static object GetSystemVariable(string name)
        {
            return SystemVariables.TryGetValue(name, out var value) ? value : null;
        }

        public static void SetSystemVariable(string name, object value)
        {
            SystemVariables[name] = value;
            SystemVariableChanged?.Invoke(null, new SystemVariableChangedEventArgs(name, true));
        }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices
{
    public delegate void SystemVariableChangedEventHandler(object sender, SystemVariableChangedEventArgs e);

    public class SystemVariableChangedEventArgs : EventArgs
    {
        public SystemVariableChangedEventArgs(string name, bool changed)
        {
            Name = name;
            Changed = changed;
        }

        public string Name { get; }
        public bool Changed { get; }
    }

    public partial class DocumentCollection
    {
        private readonly List<Document> _documents = new List<Document>();

        public Document MdiActiveDocument { get; set; }

        public int Count => _documents.Count;

        /// <summary>Opens a new drawing from a template and makes it the active one.</summary>
        public Document Add(string templateFileName)
        {
            var document = new Document(templateFileName);
            _documents.Add(document);
            MdiActiveDocument = document;
            return document;
        }
    }

    public partial class Document
    {
        internal Document(string name)
        {
            Name = name;
            Editor = new EditorInput.Editor(this);
        }

        public string Name { get; }

        public EditorInput.Editor Editor { get; }

        /// <summary>What was sent to the command line, in order: the stand-in's record of the queue.</summary>
        public List<string> SentStrings { get; } = new List<string>();

        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
        {
            SentStrings.Add(command);
        }
    }
}

namespace Autodesk.AutoCAD.EditorInput
{
    public partial class Editor
    {
        internal Editor(ApplicationServices.Document document)
        {
            Document = document;
        }

        public ApplicationServices.Document Document { get; }

        /// <summary>No command is running; the stand-in lets the host's state be set.</summary>
        public bool IsQuiescent { get; set; } = true;

        /// <summary>The commands run synchronously through <see cref="Command"/>, in order.</summary>
        public List<object[]> ExecutedCommands { get; } = new List<object[]>();

        public void Command(params object[] parameter)
        {
            ExecutedCommands.Add(parameter);
        }
    }
}
