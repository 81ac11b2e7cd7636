/*
 * Classifies Plant projects and drawings and offers small helpers for the AutoCAD document: the
 * project's collaboration type, the drawing-modified flags, membership of a drawing in a Plant or
 * Ortho project part, the wait-form position and layer locking. Project classification takes two
 * steps: DocumentServer.slnk in the project folder must contain a cloud or vault server element,
 * and only then is Project.xml read for the server's name. Drawing classification resolves the
 * drawing's project part and asks its DataLinksManager for a drawing id, where -1 means the
 * drawing is not registered. InitDefaultWaitFormLocation attaches a handler that keeps the shared
 * wait-form rectangle matched to the main window whenever a document is about to activate.
 */
using Autodesk.AutoCAD.EditorInput;

namespace FenroNor.AcPlant
{
    using FenroNor.PlantToolsCommon.Extensions;
    using Autodesk.AutoCAD.ApplicationServices;
    using Autodesk.AutoCAD.DatabaseServices;
    using Autodesk.AutoCAD.EditorInput;
    using Autodesk.ProcessPower.PlantInstance;
    using Autodesk.ProcessPower.ProjectManager;
    using Autodesk.ProcessPower.PnPInternalUtils;
    using System;
    using System.IO;
    using System.Xml;
    using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
    using PnPInternalUtils = Autodesk.ProcessPower.PnPInternalUtils;
    using ProjectCollaborationType = FenroNor.BelvoVia.ProjectCollaborationType;

    public partial class Utils
    {
        /// <summary>
        /// True for any type other than Regular, so Cloud and Vault projects both count.
        /// </summary>
        public static bool IsCollaborationProject(string projectFolder)
        {
            return GetProjectCollaborationType(projectFolder) != ProjectCollaborationType.Regular;
        }
        public static bool IsCloudProject(string projectFolder)
        {
            return GetProjectCollaborationType(projectFolder) == ProjectCollaborationType.Cloud;
        }
        public static bool IsVaultProject(string projectFolder)
        {
            return GetProjectCollaborationType(projectFolder) == ProjectCollaborationType.Vault;
        }
        public static ProjectCollaborationType GetProjectCollaborationType(string projectFolder)
        {
            // A null or empty folder, or a missing link file, means a plain local project.
            if (string.IsNullOrEmpty(projectFolder))
            {
                return ProjectCollaborationType.Regular;
            }

            var dsPath = Path.Combine(projectFolder, "DocumentServer.slnk");


            if (!File.Exists(dsPath))
            {
                return ProjectCollaborationType.Regular;
            }

            var isCollaborative = false;
            // Reads the link file lazily, line by line, and stops at the first line that holds
            // either server start tag, compared case-insensitively. The tag only marks the project
            // as collaborative; Project.xml decides which kind.
            foreach(var line in File.ReadLines(dsPath))
            {
                if (line.Contains("<CloudDocumentService ", StringComparison.CurrentCultureIgnoreCase))
                {
                    isCollaborative = true;
                    break;
                }
                else if(line.Contains("<VaultDocumentServer ", StringComparison.CurrentCultureIgnoreCase))
                {
                    isCollaborative = true;
                    break;
                }
            }

            if(!isCollaborative)
            {
                return ProjectCollaborationType.Regular;
            }
            return GetCollaborationTypeFromProjectXml(Path.Combine(projectFolder, "Project.xml"));

        }

        /// <summary>
        /// Returns Cloud or Vault from the prefix of the Name attribute on /Project/DocumentServer,
        /// compared case-insensitively, so a Name such as "VaultMain" gives Vault. A missing file,
        /// a missing attribute, any other prefix, or a load or parse error all give Regular, and
        /// errors are logged.
        /// </summary>
        private static ProjectCollaborationType GetCollaborationTypeFromProjectXml(string projectPath)
        {
            if (!File.Exists(projectPath))
            {
                return ProjectCollaborationType.Regular;
            }
            try
            {
                var xDoc = new XmlDocument(); // Create an XML document object
                xDoc.Load(projectPath);

                var node = xDoc.SelectSingleNode("/Project/DocumentServer/@Name");
                var value = node?.Value ?? string.Empty;

                if (value.StartsWith("Cloud", StringComparison.OrdinalIgnoreCase))
                {
                    return ProjectCollaborationType.Cloud;
                }
                if (value.StartsWith("Vault", StringComparison.OrdinalIgnoreCase))
                {
                    return ProjectCollaborationType.Vault;
                }
            }
            catch (Exception exc)
            {
                Log.Error(exc);
            }
            return ProjectCollaborationType.Regular;
        }

        #region DrawingModified methods

        /// <summary>
        /// Named bits for reading the integer that PnPInternalUtils.Utils.GetDbMod returns; the
        /// Flags attribute lets them be combined and tested with HasFlag.
        /// </summary>
        [Flags]
        private enum DbMod : int
        {
            None = 0,
            ObjectDatabaseModified = 1,
            DatabaseVariableModified = 4,
            WindowModified = 8,
            ViewModified = 16,
            FieldModified = 32,
        }

        /// <summary>
        /// Forces that the given document is modified and will raise the DrawingModifiedEvent
        /// </summary>
        /// <param name="touchedDocument"></param>
        /// <param name="touchNow"></param>
        public static void ForceTouchedDrawingChanged(Document touchedDocument, bool touchNow)
        {
            // Nothing happens when the document is null or touchNow is false; errors are logged,
            // not thrown.
            try
            {
                if (touchedDocument != null & touchNow)
                {
                    var value = (DbMod)PnPInternalUtils.Utils.GetDbMod(touchedDocument.Database);
                    // Writes only when either bit is missing and keeps any bits already set; for
                    // example, a current value of 1 becomes 1|4|16 = 21.
                    if (value.HasFlag(DbMod.DatabaseVariableModified) == false ||
                        value.HasFlag(DbMod.ViewModified) == false)
                    {
                        var newValue = value | DbMod.DatabaseVariableModified | DbMod.ViewModified;
                        PnPInternalUtils.Utils.SetDbMod(touchedDocument.Database, (int)newValue);
                    }
                }
            }
            catch(Exception ex)
            {
                Log.Error(ex.Message, ex);
            }
        }
        /// <summary>
        /// Any non-zero flag value counts as modified. A null document gives false, and so does a
        /// failure while reading, after it is logged.
        /// </summary>
        public static bool IsDrawingModified(Document touchedDocument)
        {
            var result = false;
            try
            {
                if (touchedDocument != null)
                {
                    result = PnPInternalUtils.Utils.GetDbMod(touchedDocument.Database) != 0;
                }
                return result;
            }
            catch(Exception ex)
            {
                Log.Error(ex.Message, ex);
                return result;
            }
        }
        #endregion DrawingModified methods
        #region PnID classification
        /// <summary>
        /// docGuid is null for a null document and otherwise comes from FindDocGuid; the result is
        /// true only when that GUID is non-empty.
        /// </summary>
        public static bool IsPPDrawing(Document document, out string docGuid)
        {
            docGuid = document != null ? FindDocGuid(document) : null;

            return document != null && !string.IsNullOrEmpty(docGuid);
        }

        /// <summary>
        /// Checks only the "Ortho" project part. The drawing is orthographic when that part exists,
        /// has a DataLinksManager, and returns an id other than -1 for the drawing's database.
        /// </summary>
        public static bool IsOrthoDrawing(Document doc)
        {
            var isOrtho = false;
            if (doc != null && doc.Database != null)
            {
                var orthoProject = PlantApplication.ProjectPart("Ortho");
                if (orthoProject != null)
                {
                    var dlman = orthoProject.DataLinksManager;
                    isOrtho = dlman != null && (dlman.GetDrawingId(doc.Database) != -1);
                }
            }
            return isOrtho;
        }

        /// <summary>
        /// Overload for callers that do not need the drawing id.
        /// </summary>
        public static string FindDocGuid(Document doc)
        {
            return FindDocGuid(doc, out _);
        }
        /// <summary>
        /// doc must not be null, because its Database is used directly. drawingId stays -1 whenever
        /// the method returns null through an early exit.
        /// </summary>
        public static string FindDocGuid(Document doc, out int drawingId)
        {
            drawingId = -1;
            // The project part type is read from the drawing file itself, so each drawing is
            // resolved against its own project part.
            var projType = PnPProjectUtils.GetProjectPartTypeFromDrawingFile(doc.Database);
            if (string.IsNullOrEmpty(projType))
            {
                return null;
            }
            var plantProject = PlantApplication.ProjectPart(projType);
            if (plantProject == null)
            {
                return null;
            }
            var dlman = plantProject.DataLinksManager;
            if (dlman == null)
            {
                return null;
            }
            drawingId = dlman.GetDrawingId(doc.Database);
            if (drawingId != -1)
            {
                return dlman.GetDrawingGuid(drawingId);
            }
            return null;
        }
        #endregion 

        /// <summary>
        /// Removing the handler before adding it keeps it attached only once, even if this method
        /// is called repeatedly. Errors are logged and rethrown.
        /// </summary>
        public static void InitDefaultWaitFormLocation()
        {
            try
            {
                SplashScreenManagerExtension.DefaultWaitFormLocationRectangle =
                    ApplicationWindowBoundaries;
                Application.DocumentManager.DocumentToBeActivated -= OnDocumentManagerDocumentToBeActivated;
                Application.DocumentManager.DocumentToBeActivated += OnDocumentManagerDocumentToBeActivated;
            }
            catch (Exception exc)
            {
                Log.Error(exc.Message, exc);
                throw;
            }
        }
        /// <summary>
        /// Refreshes the rectangle each time a document is about to activate, so the wait form uses
        /// the main window's bounds at that moment.
        /// </summary>
        private static void OnDocumentManagerDocumentToBeActivated(object sender, DocumentCollectionEventArgs e)
        {
            try
            {
                SplashScreenManagerExtension.DefaultWaitFormLocationRectangle =
                ApplicationWindowBoundaries;
            }
            catch (Exception exc)
            {
                Log.Error(exc.Message, exc);
                throw;
            }
        }
        /// <summary>
        /// Main window position and size in device-independent units, truncated by the int casts;
        /// for example, a location X of 10.7 becomes 10.
        /// </summary>
        public static System.Drawing.Rectangle ApplicationWindowBoundaries
        {
            get
            {
                try
                {
                    var location = Application.MainWindow.DeviceIndependentLocation;
                    var size = Application.MainWindow.DeviceIndependentSize;
                    var myRect = new System.Drawing.Rectangle((int)location.X, (int)location.Y,
                        (int)size.Width, (int)size.Height);
                    return myRect;
                }
                catch (Exception exc)
                {
                    Log.Error(exc.Message, exc);
                    throw;
                }
            }
        }

        /// <summary>
        /// Locks or unlocks one layer in its own transaction. The current layer is skipped unless
        /// ignoreCurrent is false, and layer 0 is skipped unless lockZero is true; the transaction
        /// is committed even when the layer was skipped. A null document or an invalid id does
        /// nothing, and errors are logged and then rethrown.
        /// </summary>
        public static void LockOrUnlockLayer(Document document, bool doLock, ObjectId layerObjectId, bool ignoreCurrent = true, bool lockZero = false, bool updateNowView = false)
        {
            try
            {
                if (document != null && layerObjectId.IsValid)
                {
                    Autodesk.AutoCAD.DatabaseServices.Database actDbase = document.Database;
                    using (var tr = actDbase.TransactionManager.StartTransaction())
                    {
                        if (!ignoreCurrent || layerObjectId != actDbase.Clayer)
                        {
                            if (lockZero || layerObjectId != actDbase.LayerZero)
                            {
                                var layer = (LayerTableRecord)tr.GetObject(layerObjectId, OpenMode.ForWrite);
                                layer.IsLocked = doLock;
                                layer.IsOff = layer.IsOff;
                            }
                        }
                        tr.Commit();
                    }
                    // Only with updateNowView does the editor apply the layer table changes and
                    // regenerate here.
                    if (updateNowView)
                    {
                        Editor ed = document.Editor;
                        ed.ApplyCurDwgLayerTableChanges();
                        ed.Regen();
                    }
                }
            }
            catch (Exception exc)
            {
                Log.Error(exc.Message, exc);
                throw;
            }

        }

    }
}
