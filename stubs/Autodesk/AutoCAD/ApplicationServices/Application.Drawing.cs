// Stand-in for the host, AutoCAD Plant 3D: the application's version, main window and drawing documents, in memory.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static partial class Application
    {
        /// <summary>The host's version (AutoCAD's release number); a test may set it.</summary>
        public static Version Version { get; set; } = new Version(26, 0);

        public static Windows.Window MainWindow { get; } = new Windows.Window();
    }
}

namespace Autodesk.AutoCAD.ApplicationServices
{
    /// <summary>The application, as seen from the full host: the same documents and system variables as <see cref="Core.Application"/>.</summary>
    public static class Application
    {
        public static DocumentCollection DocumentManager => Core.Application.DocumentManager;

        public static Version Version => Core.Application.Version;

        public static object GetSystemVariable(string name) => Core.Application.GetSystemVariable(name);
    }

    public delegate void DocumentCollectionEventHandler(object sender, DocumentCollectionEventArgs e);

    public class DocumentCollectionEventArgs : EventArgs
    {
        public DocumentCollectionEventArgs(Document document)
        {
            Document = document;
        }

        public Document Document { get; }
    }

    public delegate void CommandEventHandler(object sender, CommandEventArgs e);

    public class CommandEventArgs : EventArgs
    {
        public CommandEventArgs(string globalCommandName)
        {
            GlobalCommandName = globalCommandName;
        }

        public string GlobalCommandName { get; }
    }

    public partial class DocumentCollection : IEnumerable<Document>
    {
        public event DocumentCollectionEventHandler DocumentCreated;

        public event DocumentCollectionEventHandler DocumentToBeDestroyed;

        public event DocumentCollectionEventHandler DocumentToBeActivated;

        /// <summary>The document of an open drawing's database; null when no document holds it.</summary>
        public Document GetDocument(Database db) => _documents.FirstOrDefault(d => d.Database == db);

        /// <summary>Opens a drawing file as a new active document. The stand-in cannot read DWG content:
        /// the document's database is a new drawing named after the file.</summary>
        public Document Open(string fileName, bool forReadOnly)
        {
            var document = new Document(fileName) { IsReadOnly = forReadOnly, IsNamedDrawing = true };
            _documents.Add(document);
            DocumentCreated?.Invoke(this, new DocumentCollectionEventArgs(document));
            DocumentToBeActivated?.Invoke(this, new DocumentCollectionEventArgs(document));
            MdiActiveDocument = document;
            return document;
        }

        public IEnumerator<Document> GetEnumerator() => _documents.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class Document
    {
        private Database _database;

        public event CommandEventHandler CommandWillStart;

        public event CommandEventHandler CommandEnded;

        /// <summary>The document's drawing: a new drawing, named as the document.</summary>
        public Database Database => _database ??= new Database(true, false) { Filename = Name };

        public DatabaseServices.TransactionManager TransactionManager => Database.TransactionManager;

        public bool IsReadOnly { get; internal set; }

        /// <summary>The drawing was opened from a file (not a new unnamed drawing).</summary>
        public bool IsNamedDrawing { get; internal set; }

        public bool IsActive => Core.Application.DocumentManager.MdiActiveDocument == this;

        public DocumentLock LockDocument() => new DocumentLock();

        /// <summary>Stand-in: runs a command in this document: raises <see cref="CommandWillStart"/>, runs the
        /// command's work, then raises <see cref="CommandEnded"/>.</summary>
        public void RunCommand(string globalCommandName, Action work = null)
        {
            CommandWillStart?.Invoke(this, new CommandEventArgs(globalCommandName));
            work?.Invoke();
            CommandEnded?.Invoke(this, new CommandEventArgs(globalCommandName));
        }
    }

    public sealed class DocumentLock : IDisposable
    {
        internal DocumentLock()
        {
        }

        public void Dispose()
        {
        }
    }
}
