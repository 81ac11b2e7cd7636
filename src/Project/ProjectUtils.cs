/*
 * Static helpers for an AutoCAD Plant add-in. They reach the current project's PnId and Piping
 * parts, test which part a drawing belongs to, validate class and property names, zoom to and
 * highlight objects, read P&ID symbol attachment geometry, create project classes and look up
 * piping rows and line groups. Some helpers share static state. A per-document saved view is
 * written by StoreCurrentView before a zoom and consumed by the Restore methods. A list of
 * highlighted entities is cleared per document by every zoom. A name-keyed symbol cache fills
 * until SymbolInfoCacheClear. AttachAllModuleEvents starts a chain of handlers that, during
 * AUDITPROJECT, record deleted rows, data links and relationships and recreate them when the
 * command ends.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.ProcessPower.Common;
using Autodesk.ProcessPower.DataLinks;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.PlantInstance;
using Autodesk.ProcessPower.ProjectManager;
using Autodesk.ProcessPower.Styles;
using FenroNor.AcPlant.Extensions;
using FenroNor.AcPlant.ACP;
using Autodesk.ProcessPower.PnP3dObjects;
using FenroNor.AcPlantCommon;
using FenroNor.AcPlantCommon.Enums;
using FenroNor.AcPlantCommon.Interfaces;
using FenroNor.PlantToolLogger;
using Microsoft.Win32;
using System.Reflection;
using System.Data;
using System.Collections.Generic;
using Autodesk.ProcessPower.PnPProjectSetup;
using Autodesk.ProcessPower.PnIDObjects;
using FenroNor.PlantToolResources.Resources;
using Autodesk.ProcessPower.SpecDbModel;
using Autodesk.ProcessPower.PnIDGUIUtil;
using Autodesk.ProcessPower.PnIDUtils;
using Autodesk.ProcessPower.PnPCommonDbx;
using Autodesk.ProcessPower.P3dProjectParts;
using log4net;

namespace FenroNor.AcPlant.Project
{
    /// <summary>
    /// Provides a collection of utility methods and properties for managing and accessing current project parts,
    /// such as PnId and Piping, within the AcPlant environment.
    /// </summary>
    /// <remarks>The ProjectUtils class centralizes common operations for handling PnpProjectPart instances,
    /// including retrieving project details and determining document associations. It is intended for internal use to
    /// facilitate project management tasks and ensure consistent access to project part information across the
    /// application.</remarks>
    public static class ProjectUtils
    {
        #region Publics 

        /// <summary>
        /// Group names of the two attachment point regular expressions in
        /// GetSymbolAttachmentPointsOffsetAndScaleOnInsertFlag; the patterns and these constants
        /// must keep the same names, or the Groups lookups return empty values.
        /// </summary>
        public const string PointNo = "PointNo";
        public const string PointAngle = "PointAngle";
        public const string PointAxis = "PointAxis";

        #endregion

        #region Privates 

        /// <summary>
        /// Property found by reflection in GetCurrentPlantProject and kept once found, so later
        /// calls skip the type search; while neither type exposes it, it stays null and the search
        /// repeats on every call.
        /// </summary>
        private static PropertyInfo _currentProjectProperty;
        /// <summary>
        /// Event infos found by reflection in GetProjectOpenedEvent and GetProjectToBeClosedEvent,
        /// cached the same way as _currentProjectProperty.
        /// </summary>
        private static EventInfo _projectOpenedEvent;
        private static EventInfo _projectToBeClosedEvent;
        /// <summary>
        /// Filled lazily by the ProjectUnit getter from the Piping part; null means not yet
        /// derived, and the setter can preset a value or, by setting null, make the next read
        /// derive it again.
        /// </summary>
        private static string _projectUnit = null;
        /// <summary>
        /// Text returned by ProjectWeightUnit; nothing in this class derives it, it only changes
        /// through the setter.
        /// </summary>
        private static string _projectWeightUnit = "kg";
        /// <summary>
        /// At most one saved view per document, written by StoreCurrentView before a zoom and taken
        /// out by RestoreView or RestoreFirstView; the dictionary is created on the first store and
        /// stays null until then.
        /// </summary>
        private static Dictionary<Autodesk.AutoCAD.ApplicationServices.Document, ViewTableRecord> _lastViewStorrage = null;
        /// <summary>
        /// Symbol data keyed only by symbol name and shared across all documents; only successful,
        /// non-null lookups are added, and entries stay until SymbolInfoCacheClear empties the
        /// cache.
        /// </summary>
        private static Dictionary<string, SymbolInfo> _symbolInfoCache = new Dictionary<string, SymbolInfo>();
        /// <summary>
        /// Entities highlighted by the zoom methods, one entry per document, object id and
        /// sub-index; UnhighlightPreviousObjects drains the entries of one document and resets the
        /// list to null once it is empty.
        /// </summary>
        private static List<HighlightedEntity> _lastHighlightedEntity = null;
        /// <summary>
        /// Default part names returned by ProjectPartsDefinition; the lookups in this class use the
        /// PnId and Piping constants and do not read this list.
        /// </summary>
        private static List<string> _projectPartsDefinition = new List<string> { "PnId", "Piping", "PlantTools" };

        //static variables for NPO audits
        private static bool _isAuditRunning = false;
        /// <summary>
        /// Audit captures keyed by the row id carried by each data link event; each value maps a
        /// table name, or for relationships a type and row id key, to column or role values. They
        /// are filled only while the AUDITPROJECT listener is attached and are reset to null at
        /// every command end.
        /// </summary>
        private static Dictionary<int, Dictionary<string, Dictionary<string, object>>> _acpRelationShipsSave = null;
        private static Dictionary<int, Dictionary<string, Dictionary<string, object>>> _rowSave = null;
        private static Dictionary<int, Dictionary<string, Dictionary<string, object>>> _linkSave = null;
        /// <summary>
        /// Part names used both as ProjectParts keys and for comparison with the part name reported
        /// for a document, so they must match the project's part names exactly.
        /// </summary>
        private const string PnId = "PnId";
        private const string Piping = "Piping";

        #endregion

        #region static properties 
        /// <summary>
        /// log
        /// </summary>
        private static ILog Log { get => LogHelper.Log(); }

        #endregion

        #region Methods

        #region Project

        /// <summary>
        /// Gets Project Standard Type
        /// </summary>
        /// <param name="project"></param>
        /// <returns></returns>
        public static string GetProjectStandardType(Autodesk.ProcessPower.ProjectManager.Project project)
        {
            // The property is read through reflection on the runtime type, so a project whose type
            // has no ProjectStandardType, or whose value is null, yields an empty string instead
            // of an exception.
            PropertyInfo PPprop = project.GetType().GetProperty("ProjectStandardType");
            if (PPprop != null)
            {
                object obj = PPprop.GetValue(project);
                if (obj != null)
                {
                    return obj.ToString();
                }
            }
            return String.Empty;
        }

        /// <summary>
        /// Resolves the running plant project through a static CurrentProject property found by
        /// reflection, first on PlantProject and then on the PlantApplication type loaded from the
        /// same assembly. Null is returned when neither type has the property, its value is null,
        /// or the value is not a PlantProject.
        /// </summary>
        public static PlantProject GetCurrentPlantProject()
        {
            // Only the PropertyInfo is cached; the value itself is read again on every call, so
            // the result follows projects being opened and closed.
            if (_currentProjectProperty == null)
            {
                // Try PlantProject first
                _currentProjectProperty = typeof(PlantProject).GetProperty("CurrentProject");

                if (_currentProjectProperty == null)
                {
                    // Try PlantApplication (the concrete implementation)
                    var appType = typeof(PlantProject).Assembly.GetType("Autodesk.ProcessPower.PlantInstance.PlantApplication");
                    if (appType != null)
                    {
                        _currentProjectProperty = appType.GetProperty("CurrentProject");
                    }
                }
            }

            if (_currentProjectProperty != null)
            {
                // A null target reads the property as a static member; an instance property here
                // would throw.
                var currentProject = _currentProjectProperty.GetValue(null);
                if (currentProject != null)
                {
                    return currentProject as PlantProject;
                }
            }

            return null;
        }

        /// <summary>
        /// Gets the current project opened event
        /// </summary>
        /// <returns></returns>
        public static EventInfo GetProjectOpenedEvent()
        {
            // Uses the same two-step reflection as GetCurrentPlantProject; the caller gets the
            // EventInfo, or null when neither type declares the event, and adds its handler
            // through it.
            if (_projectOpenedEvent == null)
            {
                // Try PlantProject first
                _projectOpenedEvent = typeof(PlantProject).GetEvent("CurrentProjectOpenedEvent");

                if (_projectOpenedEvent == null)
                {
                    // Try PlantApplication (the concrete implementation)
                    var appType = typeof(PlantProject).Assembly.GetType("Autodesk.ProcessPower.PlantInstance.PlantApplication");
                    if (appType != null)
                    {
                        _projectOpenedEvent = appType.GetEvent("CurrentProjectOpenedEvent");
                    }
                }
            }
            return _projectOpenedEvent;
        }

        /// <summary>
        /// Gets the current project to be closed event
        /// </summary>
        /// <returns></returns>
        public static EventInfo GetProjectToBeClosedEvent()
        {
            // Same lookup as GetProjectOpenedEvent, for the event raised before the current
            // project closes.
            if (_projectToBeClosedEvent == null)
            {
                // Try PlantProject first
                _projectToBeClosedEvent = typeof(PlantProject).GetEvent("CurrentProjectToBeClosedEvent");

                if (_projectToBeClosedEvent == null)
                {
                    // Try PlantApplication (the concrete implementation)
                    var appType = typeof(PlantProject).Assembly.GetType("Autodesk.ProcessPower.PlantInstance.PlantApplication");
                    if (appType != null)
                    {
                        _projectToBeClosedEvent = appType.GetEvent("CurrentProjectToBeClosedEvent");
                    }
                }
            }
            return _projectToBeClosedEvent;
        }

        /// <summary>
        /// Gets the current project part
        /// </summary>
        /// <param name="part"></param>
        /// <returns></returns>
        public static Autodesk.ProcessPower.ProjectManager.Project GetCurrentProjectPart(ProjectPart part)
        {
            // Only the PnId and Piping values map to a part; any other ProjectPart value gives
            // null.
            if (part == ProjectPart.PnId)
            {
                return GetCurrentProjectPnIdPart();
            }
            else if (part == ProjectPart.Piping)
            {
                return GetCurrentProjectPipingPart();
            }

            return null;
        }

        /// <summary>
        /// Gets the current project PnId part 
        /// </summary>
        /// <returns></returns>
        public static Autodesk.ProcessPower.ProjectManager.Project GetCurrentProjectPnIdPart()
        {
            // Null when no project is open or the project has no PnId part; the Contains check
            // keeps the indexer from being used with a missing key.
            PlantProject currentProject = GetCurrentPlantProject();

            if (currentProject != null && currentProject.ProjectParts.Contains(PnId))
            {
                return currentProject.ProjectParts[PnId];
            }
            return null;
        }

        /// <summary>
        /// Gets the current project  Piping part
        /// </summary>
        /// <returns></returns>
        public static Autodesk.ProcessPower.ProjectManager.Project GetCurrentProjectPipingPart()
        {
            // Same pattern as the PnId lookup, for the Piping part.
            PlantProject currentProject = GetCurrentPlantProject();

            // Return the current project part with the specified name.
            if (currentProject != null && currentProject.ProjectParts.Contains(Piping))
            {
                return currentProject.ProjectParts[Piping];
            }
            return null;
        }

        /// <summary>
        /// Gets drawing Guid
        /// </summary>
        /// <param name="drawing"></param>
        /// <returns></returns>
        public static string GetDrawingGuid(PnPProjectDrawing drawing)
        {
            // Returns the drawing's Guid as stored; a null drawing throws.
            return drawing.Guid;
        }

        /// <summary>
        /// Does document belong to current project part.
        /// </summary>
        /// <param name="doc"></param>
        /// <returns></returns>
        public static bool DoesDocumentBelongToCurrentProjectPnIdPart(Autodesk.AutoCAD.ApplicationServices.Document doc = null)
        {
            // With no document passed, the active MDI document is tested. The result is true only
            // when the drawing belongs to the current project and the reported part name is
            // exactly PnId; the project name out value is not used.
            if (doc == null)
            {
                doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            }
            string currPartName, currProjectName;
            var result = PnPProjectUtils.DoesDocumentBelongToCurrentProject(doc, out currPartName, out currProjectName);
            return result == DwgProject.DwgIsPartOfCurrentProject && currPartName == PnId;
        }

        /// <summary>
        /// Does document belong to current project part Piping
        /// </summary>
        /// <param name="doc"></param>
        /// <returns></returns>
        public static bool DoesDocumentBelongToCurrentProjectPipingPart(Autodesk.AutoCAD.ApplicationServices.Document doc = null)
        {
            // Same test as the PnId variant, requiring the part name Piping.
            if (doc == null)
            {
                doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            }
            string currPartName, currProjectName;
            var result = PnPProjectUtils.DoesDocumentBelongToCurrentProject(doc, out currPartName, out currProjectName);
            return result == DwgProject.DwgIsPartOfCurrentProject && currPartName == Piping;
        }

        /// <summary>
        /// Does document belong to current project part Iso
        /// </summary>
        /// <param name="doc"></param>
        /// <returns></returns>
        public static bool DoesDocumentBelongToCurrentProjectIsoPart(Autodesk.AutoCAD.ApplicationServices.Document doc = null)
        {
            // Same test, requiring the part name Iso, which is compared as a literal rather than
            // through a constant.
            if (doc == null)
            {
                doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            }
            string currPartName, currProjectName;
            var result = PnPProjectUtils.DoesDocumentBelongToCurrentProject(doc, out currPartName, out currProjectName);
            return result == DwgProject.DwgIsPartOfCurrentProject && currPartName == "Iso";
        }

        /// <summary>
        /// Does document belong to current project part Ortho
        /// </summary>
        /// <param name="doc"></param>
        /// <returns></returns>
        public static bool DoesDocumentBelongToCurrentProjectOrthoPart(Autodesk.AutoCAD.ApplicationServices.Document doc = null)
        {
            // Same test, requiring the part name Ortho.
            if (doc == null)
            {
                doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            }
            string currPartName, currProjectName;
            var result = PnPProjectUtils.DoesDocumentBelongToCurrentProject(doc, out currPartName, out currProjectName);
            return result == DwgProject.DwgIsPartOfCurrentProject && currPartName == "Ortho";
        }

        /// <summary>
        /// Whether a base class valid category name length 
        /// </summary>
        public static bool IsValidCategoryNameLength(string catName)
        {
            // The comparison is strict, so a name exactly MaxColumnNameLength characters long
            // fails; a null name throws.
            return catName.Length < PnPDatabase.MaxColumnNameLength;
        }
        /// <summary>
        /// Whether a category property name length 
        /// </summary>
        /// <param name="catName"></param>
        /// <param name="propName"></param>
        /// <returns></returns>
        public static bool IsValidCatPropertyNameLength(string catName, string propName)
        {
            // Checks the combined column name used for a category property. For category General
            // and property Status the name is General_Status, 14 characters, which must stay below
            // MaxColumnNameLength.
            var catPropName = catName + "_" + propName;
            return catPropName.Length < PnPDatabase.MaxColumnNameLength;
        }

        /// <summary>
        /// Whether a column with given name has a valid name
        /// </summary>
        public static bool IsValidPropertyNameLength(string propName)
        {
            // Same strict upper bound as the category check; an empty name passes because there is
            // no lower bound here.
            return propName.Length < PnPDatabase.MaxColumnNameLength;
        }

        public static bool IsValidPropertyDisplayName(string displayName)
        {
            // Accepts 1 to 255 characters inclusive, so unlike the column name checks an empty
            // display name fails.
            return displayName.Length <= 255 && displayName.Length > 0;
        }

        /// <summary>
        /// Checks to see is a column is of type boolean
        /// </summary>
        public static bool IsBooleanColumn(PnPTable table, string columnName)
        {
            // Both the plain and the class boolean type names count, compared without regard to
            // case; a column without a TYPE attribute compares unequal and gives false.
            string colType = table.GetColumnAttribute(columnName, "TYPE");
            return
                    string.Compare(colType, "PnPBooleanType", true) == 0 ||
                    string.Compare(colType, "PnPClassBooleanType", true) == 0;
        }

        /// <summary>
        /// Checks to see is a column is of type numeric and is a quantity 
        /// </summary>
        public static bool IsNumericColumn(PnPTable table, string columnName)
        {
            // Only PnPNumberUnitType counts here, matched without regard to case; other numeric
            // column types give false.
            string colType = table.GetColumnAttribute(columnName, "TYPE");
            return

                    string.Compare(colType, "PnPNumberUnitType", true) == 0;
        }

        /// <summary>
        /// Checks to see is a column is of type picklist and is a quantity 
        /// </summary>
        public static bool IsRegularPickListColumn(PnPTable table, string columnName)
        {
            string colType = table.GetColumnAttribute(columnName, "TYPE");
            if (string.Compare(colType, "PnPPickListType", true) == 0)
            {
                // A picklist column whose PICKLISTTYPE attribute is missing or empty is treated as
                // a regular picklist, just like one marked Regular.
                string picklistType = table.GetColumnAttribute(columnName, "PICKLISTTYPE");
                if (string.IsNullOrEmpty(picklistType) || string.Compare(picklistType, "Regular", true) == 0)
                {
                    return true;
                }
            }
            return false;
        }

        public static bool IsSymbolPickListColumn(PnPTable table, string columnName)
        {
            string colType = table.GetColumnAttribute(columnName, "TYPE");
            if (string.Compare(colType, "PnPPickListType", true) == 0)
            {
                string picklistType = table.GetColumnAttribute(columnName, "PICKLISTTYPE");
                // Unlike the regular check, a missing or empty PICKLISTTYPE never counts as a
                // symbol picklist; only SymbolSelect, in any case, matches.
                if (!string.IsNullOrEmpty(picklistType) && string.Compare(picklistType, "SymbolSelect", true) == 0)
                {
                    return true; 
                }
            }
            return false;
        }

        public static string GetColumnPicklistName(PnPTable table, string columnName)
        {
            // Returns the raw PICKLISTNAME attribute of the column, without checking that the
            // column is a picklist.
            return  table.GetColumnAttribute(columnName, "PICKLISTNAME");
        }

        //Restore/Store Current View
        /// <summary>
        /// Restore first stored View in Document with derepective Document
        /// </summary>
        public static void RestoreFirstView(Autodesk.AutoCAD.ApplicationServices.Document doc)
        {
            // Does nothing until StoreCurrentView has created the store, or for a null document.
            if (_lastViewStorrage != null && doc != null)
            {
                ViewTableRecord currViewTableRecord = null;
                // Takes the stored view and drops the entry; Remove clears the key, so the loop
                // body runs once.
                while (_lastViewStorrage.ContainsKey(doc))
                {
                    currViewTableRecord = _lastViewStorrage[doc];
                    _lastViewStorrage.Remove(doc);
                }
                if (currViewTableRecord != null)
                {
                    // Unlike RestoreView, this sets the view without locking the document or
                    // switching the active document.
                    doc.Editor.SetCurrentView(currViewTableRecord);
                }
            }
        }

        /// <summary>
        /// Restore stored View in MdiActiveDocument
        /// </summary>
        public static void RestoreView(Autodesk.AutoCAD.ApplicationServices.Document doc)
        {
            if (_lastViewStorrage != null && doc != null)
            {
                ViewTableRecord currViewTableRecord = null;
                // Nothing happens when no view is stored for this document.
                if (_lastViewStorrage.TryGetValue(doc, out currViewTableRecord))
                {
                    // The view is set through the document's editor, so a non-active document is
                    // made active for the call and the previously active document is restored
                    // afterwards.
                    Autodesk.AutoCAD.ApplicationServices.Document orgDoc = Application.DocumentManager.MdiActiveDocument;
                    bool hasChanged = false;
                    if (doc != orgDoc)
                    {
                        Application.DocumentManager.MdiActiveDocument = doc;
                        hasChanged = true;
                    }
                    if (currViewTableRecord != null)
                    {
                        // The document lock covers both the view change and the removal of the
                        // stored entry, so after a restore the next zoom stores a fresh view.
                        using (doc.LockDocument())
                        {
                            doc.Editor.SetCurrentView(currViewTableRecord);
                            _lastViewStorrage.Remove(doc);
                        }
                    }
                    if (hasChanged)
                    {
                        Application.DocumentManager.MdiActiveDocument = orgDoc;
                    }
                }
            }
        }

        /// <summary>
        /// Store current View in Document
        /// </summary>
        public static void StoreCurrentView(Autodesk.AutoCAD.ApplicationServices.Document doc, bool overRideStored = false)
        {
            // A null document is ignored.
            if (doc != null)
            {
                if (_lastViewStorrage == null)
                {
                    _lastViewStorrage = new System.Collections.Generic.Dictionary<Autodesk.AutoCAD.ApplicationServices.Document, ViewTableRecord>();
                }
                ViewTableRecord currViewTableRecord = null;
                if (_lastViewStorrage.ContainsKey(doc))
                {
                    currViewTableRecord = _lastViewStorrage[doc];
                }
                // By default an existing entry is kept, so a chain of zooms keeps the view from
                // before the first zoom and a restore returns there; overRideStored replaces the
                // saved view with the current one.
                if (currViewTableRecord == null || overRideStored)
                {
                    _lastViewStorrage[doc] = doc.Editor.GetCurrentView();
                }
            }
        }

        /// <summary>
        /// Zoom to Point (e.g. cable tray turn) 
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="cPoint"></param>
        /// <param name="height"></param>
        /// <param name="width"></param>
        /// <param name="storeView"></param>
        public static void ZoomToPoint(Autodesk.AutoCAD.ApplicationServices.Document doc, Point3d cPoint, double height, double width = -1.0d, bool storeView = true)
        {
            // A zero or negative height leaves the view unchanged and stores nothing.
            if (height <= 0)
            {
                return;
            }
            try
            {
                Log.Debug($"[ZoomToPoint]");
                // A missing or non-positive width gives a square window of size height.
                if (width <= 0)
                {
                    width = height;
                }
                // Stored before the view changes, without replacing a view saved by an earlier
                // zoom.
                if (storeView)
                {
                    StoreCurrentView(doc: doc, overRideStored: false);
                }

                // The window is centred on cPoint. With cPoint (100,50), height 10 and width 20,
                // minPoint is (90,45) and maxPoint (110,55), so the view gets centre (100,50),
                // width 20 and height 10. Z is dropped when the 2D view is built.
                double halfHeight = height / 2.0d;
                double halfWidth = width / 2.0d;

                var minPoint = cPoint.Subtract(new Vector3d(halfWidth, halfHeight, 0));
                var maxPoint = cPoint.Add(new Vector3d(halfWidth, halfHeight, 0));

                var minPoint2d = new Point2d(minPoint.X, minPoint.Y);
                var maxPoint2d = new Point2d(maxPoint.X, maxPoint.Y);
                var viewTableRecord = new ViewTableRecord();
                viewTableRecord.CenterPoint = minPoint2d + ((maxPoint2d - minPoint2d) / 2.0);
                viewTableRecord.Height = maxPoint2d.Y - minPoint2d.Y;
                viewTableRecord.Width = maxPoint2d.X - minPoint2d.X;

                doc.Editor.SetCurrentView(viewTableRecord);
            }
            catch (System.Exception ex)
            {
                // Any failure while building or setting the view is logged and the view is left as
                // it was.
                Log.Error($"[ZoomToPoint]", ex);
            }
        }


        /// <summary>
        /// Records an entity so the next zoom in the same document unhighlights it; an entry with
        /// the same document, object id and sub-index is not added a second time.
        /// </summary>
        public static void StoreLastHighlightedEntity(Autodesk.AutoCAD.ApplicationServices.Document document, ObjectId objectId, int subIndex = -1)
        {
            if (_lastHighlightedEntity == null)
            {
                _lastHighlightedEntity = new List<HighlightedEntity>();
            }
            if (!(_lastHighlightedEntity.Any(p => p.Document == document && p.ObjectId == objectId && p.SubIndex == subIndex)))
            {
                _lastHighlightedEntity.Add(new HighlightedEntity(document, objectId, subIndex));
            }
        }

        /// <summary>
        /// Zoom to Object (e.g. cable tray turn) 
        /// </summary>
        /// <param name="document"></param>
        /// <param name="objectId"></param>
        /// <param name="highlight"></param>
        /// <param name="select"></param>
        /// <param name="storeView"></param>
        public static void ZoomToObject(Autodesk.AutoCAD.ApplicationServices.Document document, ObjectId objectId, bool highlight, bool select, int subIndex = -1, bool storeView = true)
        {
            // Clears earlier highlights in this document, reads the entity, optionally highlights
            // and selects it, saves the view and zooms to a window three times the entity's
            // extents in X and Y. Any failure is logged instead of thrown.
            try
            {
                // A null document or invalid id returns before any earlier highlight is cleared.
                if (document == null || !objectId.IsValid)
                {
                    return;
                }
                UnhighlightPreviousObjects(document: document);
                if (objectId.IsValid && !objectId.IsErased && !objectId.IsEffectivelyErased)
                {
                    using (Transaction tr = document.Database.TransactionManager.StartTransaction())
                    {
                        var e = tr.GetObject(objectId, OpenMode.ForRead) as Entity;
                        if (e != null && !e.IsErased)
                        {
                            // A diagonal above 1e20 is treated as unbounded geometry: such an
                            // entity can still be highlighted, but it is neither selected nor
                            // zoomed to.
                            var hasInfPoints = e.GeometricExtents.MaxPoint.DistanceTo(e.GeometricExtents.MinPoint) > 1.0e+20;
                            if (highlight)
                            {
                                try
                                {
                                    // LineSegment entities use their own highlight call; only the
                                    // edge and whole-entity branches record the entity, so only
                                    // those are undone by UnhighlightPreviousObjects.
                                    var lineSegment = e as LineSegment;
                                    if (lineSegment != null)
                                    {
                                        lineSegment.HighlightOnlySline();
                                    }
                                    else if (subIndex > 0)
                                    {
                                        // A positive subIndex highlights the edge subentity with
                                        // that index; zero or negative highlights the whole
                                        // entity. The same sub-index is stored so
                                        // UnhighlightObject rebuilds the same path.
                                        FullSubentityPath fullPath = new FullSubentityPath(new ObjectId[] { objectId },
                                        new SubentityId(SubentityType.Edge, new IntPtr(subIndex)));

                                        e.Highlight(fullPath, false);
                                        StoreLastHighlightedEntity(document: document, objectId: objectId, subIndex);
                                    }
                                    else
                                    {
                                        e.Highlight();
                                        StoreLastHighlightedEntity(document: document, objectId: objectId, -1);
                                    }
                                }
                                catch (System.Exception ex)
                                {
                                    // A highlight failure is logged, and selection and zoom still
                                    // go ahead.
                                    Log.Error($"[ZoomToObject] - caught away ex", ex);
                                }
                            }
                            if (select && !hasInfPoints)
                            {
                                document.Editor.SetImpliedSelection(new[] { objectId });
                            }
                            if (storeView)
                            {
                                // Saved before SetCurrentView below, so the stored view is the one
                                // from before this zoom.
                                StoreCurrentView(doc: document, overRideStored: false);
                            }
                            if (!hasInfPoints)
                            {
                                var geoExt = e.GeometricExtents;
                                var minPoint = geoExt.MinPoint;
                                var maxPoint = geoExt.MaxPoint;

                                // Each corner is pushed outward by the full extents vector. For
                                // extents (0,0)-(10,4), minPoint becomes (-10,-4) and maxPoint
                                // (20,8), giving centre (5,2), width 30 and height 12. The next
                                // line uses geoExt.MinPoint because minPoint has already moved.
                                minPoint = minPoint.Add(maxPoint.GetVectorTo(minPoint));
                                maxPoint = maxPoint.Add(geoExt.MinPoint.GetVectorTo(maxPoint));

                                var minPoint2d = new Point2d(minPoint.X, minPoint.Y);
                                var maxPoint2d = new Point2d(maxPoint.X, maxPoint.Y);

                                var viewTableRecord = new ViewTableRecord();
                                viewTableRecord.CenterPoint = minPoint2d + ((maxPoint2d - minPoint2d) / 2.0);
                                viewTableRecord.Height = maxPoint2d.Y - minPoint2d.Y;
                                viewTableRecord.Width = maxPoint2d.X - minPoint2d.X;

                                document.Editor.SetCurrentView(viewTableRecord);
                            }
                        }
                        // Commits a transaction that only read the entity.
                        tr.Commit();
                    }
                }
            }
            catch (System.Exception ex)
            {
                Log.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// Zoom to Object
        /// - create new ZoomToObject because of performance
        /// </summary>
        /// <param name="document"></param>
        /// <param name="objectId"></param>
        /// <param name="highlight"></param>
        /// <param name="select"></param>
        /// <param name="subIndex"></param>
        /// <param name="storeView"></param>
        /// <param name="zoomScaleFact">value between 0.0 and 1.0 can be centered with values above 1.0</param>
        public static void ZoomObjects(Autodesk.AutoCAD.ApplicationServices.Document document, ObjectId objectId, bool highlight, bool select, int subIndex = -1, bool storeView = true, double zoomScaleFact = 1.25)
        {
            // Zooms to the entity's extents measured in the current view's coordinate system, so a
            // rotated or 3D view still fits the object. It keeps the view's aspect ratio and
            // multiplies the size by zoomScaleFact, where values above 1 leave a margin. Errors
            // are logged, not thrown.
            try
            {
                if (document == null || !objectId.IsValid)
                {
                    return;
                }
                UnhighlightPreviousObjects(document: document);

                Autodesk.AutoCAD.DatabaseServices.Database database = document.Database;
                // A one-element collection; only its first id is used below.
                var idCollection = new ObjectIdCollection(new ObjectId[] { objectId });

                // The document lock is held for the whole read, highlight and view change, unlike
                // ZoomToObject which does not lock.
                using (document.LockDocument())
                {
                    using (Transaction transaction = database.TransactionManager.StartTransaction())
                    {
                        using (ViewTableRecord currentView = document.Editor.GetCurrentView())
                        {
                            // get inverse transformation matrix for current view
                            Matrix3d worldToViewMatrix = Matrix3d.PlaneToWorld(currentView.ViewDirection);
                            worldToViewMatrix = Matrix3d.Displacement(currentView.Target - Point3d.Origin)
                                * worldToViewMatrix;
                            // The twist is applied last with a negative angle, and Inverse then
                            // turns this view-to-world matrix into world-to-view, so the extents
                            // below are in view coordinates.
                            worldToViewMatrix = Matrix3d.Rotation(-currentView.ViewTwist,
                                                    currentView.ViewDirection,
                                                    currentView.Target) * worldToViewMatrix;
                            worldToViewMatrix = worldToViewMatrix.Inverse();

                            var id = idCollection[0];
                            // A direct cast: an id that is not an entity throws, and the outer
                            // handler logs it.
                            var e = (Entity)transaction.GetObject(idCollection[0], OpenMode.ForRead);

                            Extents3d extents = e.GeometricExtents;
                            extents.TransformBy(worldToViewMatrix);
                            // The unbounded test uses the untransformed world extents; for such an
                            // entity nothing is selected, highlighted or zoomed, but the view is
                            // still stored.
                            bool hasInfPoints = e.GeometricExtents.MaxPoint.DistanceTo(e.GeometricExtents.MinPoint) > 1.0e+20;
                            FullSubentityPath fullPath = FullSubentityPath.Null;
                            if (!hasInfPoints)
                            {
                                if (select)
                                {
                                    document.Editor.SetImpliedSelection(new[] { id });
                                }
                                if (highlight)
                                {
                                    if (subIndex > 0)
                                    {
                                        fullPath = new FullSubentityPath(new ObjectId[] { id }, new SubentityId(SubentityType.Edge, new IntPtr(subIndex)));
                                        // For an edge, the zoom fits that edge's extents, also
                                        // converted to view space, instead of the whole entity;
                                        // this replacement happens only when highlight is set.
                                        extents = e.GetSubentityGeometricExtents(fullPath);
                                        extents.TransformBy(worldToViewMatrix);

                                        e.Highlight(fullPath, false);
                                        StoreLastHighlightedEntity(document: document, objectId: id, subIndex);
                                    }
                                    else
                                    {
                                        e.Highlight();
                                        StoreLastHighlightedEntity(document: document, objectId: id, -1);
                                    }
                                }
                            }
                            if (storeView)
                            {
                                // Saved before the view record is edited below, without replacing
                                // an earlier saved view.
                                StoreCurrentView(doc: document, overRideStored: false);
                            }

                            if (!hasInfPoints)
                            {
                                // calculate view aspect ratio
                                double viewRatio = currentView.Width / currentView.Height;

                                // calculate width and height
                                double width = extents.MaxPoint.X - extents.MinPoint.X;
                                double height = extents.MaxPoint.Y - extents.MinPoint.Y;

                                // adjust view height, if needed
                                if (width > (height * viewRatio))
                                {
                                    // Only the height is raised to match the view ratio. For a 200
                                    // by 100 view (ratio 2) and extents 40 wide and 10 high, 40 >
                                    // 20, so height becomes 20, and with the default factor 1.25
                                    // the view ends up 50 wide and 25 high.
                                    height = width / viewRatio;
                                }

                                // calculate center point
                                double x = (extents.MaxPoint.X + extents.MinPoint.X) / 2;
                                // The centre comes from the view-space extents and is written to
                                // the view record being edited, not to a new one.
                                double y = (extents.MaxPoint.Y + extents.MinPoint.Y) / 2;

                                var centerPoint = new Point2d(x, y);

                                // The current view record is changed in place and applied, so its
                                // direction, target and twist are kept and only size and centre
                                // change.
                                currentView.Height = height * zoomScaleFact;
                                currentView.Width = width * zoomScaleFact;
                                currentView.CenterPoint = centerPoint;

                                document.Editor.SetCurrentView(currentView);
                            }
                        }
                        // Commits the read transaction after the view has been applied.
                        transaction.Commit();
                    }
                }

            }
            catch (System.Exception ex)
            {
                Log.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// Unhighlight All Lines that stored, (Only for lastZoomedObject should be store view)
        /// </summary>
        /// <param name="document"></param>
        public static void UnhighlightPreviousObjects(Autodesk.AutoCAD.ApplicationServices.Document document)
        {
            // Unhighlights and forgets only the entries of this document; entries for other
            // documents remain. Entries are removed even when UnhighlightObject returns early
            // because the document is not active.
            try
            {
                if (_lastHighlightedEntity != null)
                {
                    var lastZommedLines = _lastHighlightedEntity.Where(p => p.Document == document).ToList();
                    if (lastZommedLines != null && lastZommedLines.Count > 0)
                    {
                        // Removal from the shared list happens in a second pass over the collected
                        // items.
                        List<HighlightedEntity> highlightedEntities = new List<HighlightedEntity>();
                        foreach (var item in lastZommedLines)
                        {
                            UnhighlightObject(item.Document, item.ObjectId, item.SubIndex);
                            highlightedEntities.Add(item);
                        }
                        foreach (var item in highlightedEntities)
                        {
                            _lastHighlightedEntity.Remove(item);
                        }
                        // Reset to null so the next StoreLastHighlightedEntity starts a new list.
                        if (_lastHighlightedEntity.Count == 0)
                        {
                            _lastHighlightedEntity = null;
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Errors are logged; if one occurs part way, the remaining entries stay in the
                // list.
                Log.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// Unhighlight object by id
        /// </summary>
        /// <param name="objId"></param>
        public static void UnhighlightObject(string documentName, ObjectId objId, int subIndex = -1)
        {
            try
            {
                // Looks for an open document whose Name equals the given name exactly and
                // unhighlights there; with no match nothing happens.
                foreach (Autodesk.AutoCAD.ApplicationServices.Document doc in Application.DocumentManager)
                {
                    if (doc.Name == documentName)
                    {
                        UnhighlightObject(document: doc, objId, subIndex);
                        break;
                    }
                }
            }
            catch (System.Exception ex)
            {
                Log.Error(ex.Message, ex);
            }
        }

        public static void UnhighlightObject(Autodesk.AutoCAD.ApplicationServices.Document document, ObjectId objId, int subIndex = -1)
        {
            try
            {
                // Only the active document is touched; for any other document the call returns
                // without changes.
                if (!document.IsActive)
                {
                    return;
                }

                using (Transaction tr = document.TransactionManager.StartTransaction())
                {
                    var e = tr.GetObject(objId, OpenMode.ForRead) as Entity;
                    if (e != null && !e.IsErased)
                    {
                        var lineSegment = e as LineSegment;
                        if (lineSegment != null)
                        {
                            // Mirrors the highlight branches of ZoomToObject: LineSegment first,
                            // then the edge subentity for a positive subIndex, else the whole
                            // entity.
                            lineSegment.UnhighlightOnlySline();
                        }
                        else if (subIndex > 0)
                        {
                            FullSubentityPath fullPath = new FullSubentityPath(new ObjectId[] { objId },
                            new SubentityId(SubentityType.Edge, new IntPtr(subIndex)));

                            e.Unhighlight(fullPath, true);
                        }
                        else
                        {
                            e.Unhighlight();
                        }
                    }
                    tr.Commit();
                }
            }
            catch (System.Exception ex)
            {
                // Errors, including an id the transaction cannot open, are logged and not
                // rethrown.
                Log.Error(ex.Message, ex);
            }
        }

        public static string GetAssetSymbolName(Autodesk.AutoCAD.ApplicationServices.Document doc, ObjectId objId)
        {
            // Null when the id's database file is not this document's file (compared ignoring
            // case), so an id from another drawing is never opened through this document's
            // transaction manager.
            if (doc == null || !objId.IsValid || !doc.Name.Equals(objId.Database.Filename, StringComparison.CurrentCultureIgnoreCase))
            {
                return null;
            }

            using (Transaction tr = doc.TransactionManager.StartTransaction())
            {
                var returnValue = GetAssetSymbolName(tr, objId);
                tr.Commit();
                return returnValue;
            }
        }

        /// <summary>
        /// Counts the asset's attachment points; a non-asset id gives 0.
        /// </summary>
        public static int GetAssetPortCount(Autodesk.AutoCAD.ApplicationServices.Document doc, ObjectId objId)
        {
            using (Transaction tr = doc.TransactionManager.StartTransaction())
            {
                Autodesk.ProcessPower.PnIDObjects.Asset asset = tr.GetObject(objId, OpenMode.ForRead, false) as Autodesk.ProcessPower.PnIDObjects.Asset;
                if (asset != null)
                {
                    return asset.AttachmentPoints.Count;
                }
                tr.Commit();
            }
            return 0;
        }

        /// <summary>
        /// The symbol name is the name of the asset's style. A non-asset, an invalid or erased
        /// style id, or an object that is not a Style gives null. The caller's transaction is used
        /// and committing is left to the caller.
        /// </summary>
        public static string GetAssetSymbolName(Transaction tr, ObjectId objId)
        {
            string symbolName = null;
            var asset = tr.GetObject(objId, OpenMode.ForRead, false) as Autodesk.ProcessPower.PnIDObjects.Asset;
            if (asset != null)
            {
                var assetStyleId = asset.StyleId;
                if (assetStyleId.IsValid && !assetStyleId.IsErased)
                {
                    var style = tr.GetObject(assetStyleId, OpenMode.ForRead, false) as Style;
                    if (style != null)
                    {
                        symbolName = style.Name;
                    }
                }
            }
            return symbolName;
        }

        /// <summary>
        /// Is Segment Breaker
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="objId"></param>
        /// <returns></returns>
        public static bool IsSegmentBreaker(Autodesk.AutoCAD.ApplicationServices.Document doc, ObjectId objId)
        {
            // True only for an asset whose AssetStyle has join type BranchingSymbol; non-assets
            // and other styles give false.
            using (Transaction tr = doc.TransactionManager.StartTransaction())
            {
                Autodesk.ProcessPower.PnIDObjects.Asset asset = tr.GetObject(objId, OpenMode.ForRead, false) as Autodesk.ProcessPower.PnIDObjects.Asset;
                if (asset != null)
                {
                    ObjectId assetStyleId = asset.StyleId;
                    if (assetStyleId.IsValid && !assetStyleId.IsErased)
                    {
                        Autodesk.ProcessPower.Styles.AssetStyle assetStyle = tr.GetObject(assetStyleId, OpenMode.ForRead, false) as AssetStyle;
                        if (assetStyle != null)
                        {
                            return assetStyle.JoinType == Autodesk.ProcessPower.Styles.JoinType.BranchingSymbol;
                        }
                    }
                }
                tr.Commit();
                return false;
            }
        }

        /// <summary>
        /// Get Asset Position and BlockTransform form existig instance 
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="objId"></param>
        /// <param name="position"></param>
        /// <param name="blockTransform"></param>
        public static bool GetAssetInfo(Autodesk.AutoCAD.ApplicationServices.Document doc, ObjectId objId, out Point3d position, out Matrix3d blockTransform)
        {
            // Opens its own transaction around the transaction-based overload and commits it.
            using (Transaction tr = doc.TransactionManager.StartTransaction())
            {
                var returnValue = GetAssetInfo(tr, objId, out position, out blockTransform);
                tr.Commit();
                return returnValue;
            }
        }
        public static bool GetAssetInfo(Transaction tr, ObjectId objId, out Point3d position, out Matrix3d blockTransform)
        {
            // The outputs default to the origin and the identity matrix, so callers get defined
            // values when false is returned.
            position = Point3d.Origin;
            blockTransform = Matrix3d.Identity;

            var asset = tr.GetObject(objId, OpenMode.ForRead, false) as Autodesk.ProcessPower.PnIDObjects.Asset;
            if (asset != null)
            {
                position = asset.Position;
                blockTransform = asset.BlockTransform;
                return true;
            }
            return false;
        }

        public static bool GetSymbolInfo(Autodesk.AutoCAD.ApplicationServices.Document doc, ObjectId objId, out SymbolInfo symbolInfo)
        {
            // Discards the symbol name returned by the overload below.
            symbolInfo = null;
            string symbolName = null;
            return GetSymbolInfo(doc, objId, out symbolInfo, out symbolName);
        }

        public static bool GetSymbolInfo(Autodesk.AutoCAD.ApplicationServices.Document doc, ObjectId objId, out SymbolInfo symbolInfo, out string symbolName)
        {
            symbolInfo = null;
            symbolName = null;
            bool returnValue = false;
            // Goes from object to style name and then to the name-keyed cache or style lookup; an
            // object without a resolvable style name gives false and a null symbolInfo.
            symbolName = GetAssetSymbolName(doc, objId);
            if (!string.IsNullOrWhiteSpace(symbolName))
            {
                Point3d offsetAp1;
                Point3d offsetAp2;
                bool scaleOnInsert;
                returnValue = GetSymbolInfo(doc, symbolName, out offsetAp1, out offsetAp2, out scaleOnInsert, out symbolInfo);
            }
            return returnValue;
        }

        public static bool GetSymbolInfo(Autodesk.AutoCAD.ApplicationServices.Document doc, string symbolName, out bool scaleOnInsert, out string className)
        {
            // The document's own database is searched first, then the symbol and style drawing of
            // the current PnId part. This overload reads only the scale flag and class name and
            // does not use the cache.
            var returnValue = GetSymbolInfo(doc.Database, symbolName, out scaleOnInsert, out className);
            if (!returnValue)
            {
                var project = GetCurrentProjectPnIdPart();
                returnValue = GetSymbolInfo(project.SymbolAndStyleDwg, symbolName, out scaleOnInsert, out className);
            }
            return returnValue;
        }

        public static bool GetSymbolInfo(Autodesk.AutoCAD.ApplicationServices.Document doc, string symbolName, out Point3d offsetAp1, out Point3d offsetAp2, out bool scaleOnInsert)
        {
            SymbolInfo symbolInfo;
            return GetSymbolInfo(doc, symbolName, out offsetAp1, out offsetAp2, out scaleOnInsert, out symbolInfo);
        }

        public static bool GetSymbolInfo(Autodesk.AutoCAD.ApplicationServices.Document doc, string symbolName, out SymbolInfo symbolInfo)
        {
            Point3d offsetAp1;
            Point3d offsetAp2;
            bool scaleOnInsert;
            return GetSymbolInfo(doc, symbolName, out offsetAp1, out offsetAp2, out scaleOnInsert, out symbolInfo);
        }

        public static bool GetSymbolInfo(Autodesk.AutoCAD.ApplicationServices.Document doc, string symbolName, out Point3d offsetAp1, out Point3d offsetAp2, out bool scaleOnInsert, out SymbolInfo symbolInfo)
        {
            symbolInfo = null;
            // A cached entry answers without opening a database; failed lookups are never cached
            // and are retried on each call.
            if (_symbolInfoCache.ContainsKey(symbolName))
            {
                symbolInfo = _symbolInfoCache[symbolName];
                if (symbolInfo != null)
                {
                    offsetAp1 = symbolInfo.OffsetAp1;
                    offsetAp2 = symbolInfo.OffsetAp2;
                    scaleOnInsert = symbolInfo.ScaleOnInsert;
                    return true;
                }
            }

            // The same search order as above: document database first, then the PnId part's symbol
            // and style drawing.
            var returnValue = GetSymbolAttachmentPointsOffsetAndScaleOnInsertFlag(doc.Database, symbolName, out offsetAp1, out offsetAp2, out scaleOnInsert, out symbolInfo);
            if (!returnValue)
            {
                var project = GetCurrentProjectPnIdPart();
                returnValue = GetSymbolAttachmentPointsOffsetAndScaleOnInsertFlag(project.SymbolAndStyleDwg, symbolName, out offsetAp1, out offsetAp2, out scaleOnInsert, out symbolInfo);
            }
            if (returnValue && symbolInfo != null)
            {
                // Add runs only for names not yet in the cache, since a cached name always has a
                // non-null value and returns above.
                _symbolInfoCache.Add(symbolName, symbolInfo);
                return true;
            }
            return false;
        }

        public static bool GetSymbolInfo(Autodesk.AutoCAD.DatabaseServices.Database db, string symbolName, out bool scaleOnInsert, out string className)
        {
            scaleOnInsert = false;
            className = null;
            try
            {
                using (Transaction transaction = db.TransactionManager.StartTransaction())
                {
                    // The style is found by name in the P&ID styles dictionary of the given
                    // database; className comes from the AssetStyle.
                    DBDictionary pidStyleDictionary = StyleTagUtils.GetPIDStylesDictionary(db, transaction);
                    if (pidStyleDictionary != null && pidStyleDictionary.Contains(symbolName))
                    {
                        ObjectId styleId = (ObjectId)pidStyleDictionary[symbolName];
                        AssetStyle assetStyle = transaction.GetObject(styleId, OpenMode.ForRead, false) as AssetStyle;
                        if (assetStyle != null)
                        {
                            scaleOnInsert = assetStyle.ScaleOnInsert;
                            className = assetStyle.ClassName;
                            return true;
                        }
                    }
                    transaction.Commit();
                }
            }
            catch (System.Exception ex)
            {
            }
            // A missing dictionary or name, an entry that is not an AssetStyle, or any exception
            // gives false with the defaults set above.
            return false;
        }

        public static bool GetSymbolAttachmentPointsOffsetAndScaleOnInsertFlag(Autodesk.AutoCAD.DatabaseServices.Database db, string symbolName, out Point3d offsetAp1, out Point3d offsetAp2, out bool scaleOnInsert)
        {
             SymbolInfo symbolInfo;
            return GetSymbolAttachmentPointsOffsetAndScaleOnInsertFlag(db, symbolName, out offsetAp1, out offsetAp2, out scaleOnInsert, out symbolInfo);
        }

        public static bool GetSymbolAttachmentPointsOffsetAndScaleOnInsertFlag(Autodesk.AutoCAD.DatabaseServices.Database db, string symbolName, out Point3d offsetAp1, out Point3d offsetAp2, out bool scaleOnInsert, out SymbolInfo symbolInfo)
        {
            // All outputs get defaults first, and symbolInfo is a new empty instance even when
            // false is returned.
            offsetAp1 = Point3d.Origin;
            offsetAp2 = Point3d.Origin;
            scaleOnInsert = false;
            symbolInfo = new SymbolInfo();
            try
            {
                using (Transaction transaction = db.TransactionManager.StartTransaction())
                {
                    DBDictionary pidStyleDictionary = StyleTagUtils.GetPIDStylesDictionary(db, transaction);
                    if (pidStyleDictionary != null && pidStyleDictionary.Contains(symbolName))
                    {
                        ObjectId styleId = (ObjectId)pidStyleDictionary[symbolName];
                        AssetStyle assetStyle = transaction.GetObject(styleId, OpenMode.ForRead, false) as AssetStyle;
                        if (assetStyle != null)
                        {
                            scaleOnInsert = assetStyle.ScaleOnInsert;
                            symbolInfo.ScaleFactor = assetStyle.ScaleFactor;

                            ObjectId symbolId = assetStyle.BlockTableRecord;
                            // A temporary block reference at the origin is built from the style's
                            // block only to read its dynamic properties; it is not added to the
                            // database and is disposed after use.
                            using (var block = new Autodesk.AutoCAD.DatabaseServices.BlockReference(Point3d.Origin, symbolId))
                            {
                                // The reference is scaled about the origin like an inserted symbol
                                // before its properties are read, but only when ScaleOnInsert is
                                // set and the factor differs from 1.
                                if (assetStyle.ScaleOnInsert && assetStyle.ScaleFactor != 1)
                                {
                                    block.TransformBy(Matrix3d.Scaling(assetStyle.ScaleFactor, Point3d.Origin));
                                }
                                // Attachment points are read only from dynamic blocks; a static
                                // block falls through to commit and false.
                                if (block.IsDynamicBlock)
                                {
                                    using (DynamicBlockReferencePropertyCollection dynProps = block.DynamicBlockReferencePropertyCollection)
                                    {
                                        int pointNo = -1;
                                        double pointAngle = -1;
                                        double value = -1;
                                        string pointAxis = null;
                                        bool success = false;

                                        // Two property name forms are read, each matched against
                                        // the whole name: AttachmentPoint<n> <axis>, and
                                        // AttachmentPoint<n>:EndCode<angle> <axis>. The axis is
                                        // one digit or X, Y or Z in either case, and the number
                                        // parts may be empty.
                                        Regex reDirectionAndPoint = new Regex(@"\AAttachmentPoint(?<PointNo>[\d]*) (?<PointAxis>[\dX-Z])\z", RegexOptions.IgnoreCase);
                                        Regex rePoint = new Regex(@"\AAttachmentPoint(?<PointNo>[\d]*):EndCode(?<PointAngle>[\d]*) (?<PointAxis>[\dX-Z])\z", RegexOptions.IgnoreCase);

                                        foreach (DynamicBlockReferenceProperty dynProp in dynProps)
                                        {
                                            if (dynProp.Value != null)
                                            {
                                                try
                                                {
                                                    Match matchedPropertyName = null;
                                                    // The EndCode form is tried first; a name matching
                                                    // neither pattern leaves matchedPropertyName null
                                                    // and is skipped.
                                                    bool isDoubleMatch = rePoint.IsMatch(dynProp.PropertyName);
                                                    if (isDoubleMatch)
                                                    {
                                                        matchedPropertyName = rePoint.Match(dynProp.PropertyName);
                                                        double.TryParse(matchedPropertyName.Groups[PointAngle].Value.ToString(), out pointAngle);
                                                    }
                                                    else if (reDirectionAndPoint.IsMatch(dynProp.PropertyName))
                                                    {
                                                        matchedPropertyName = reDirectionAndPoint.Match(dynProp.PropertyName);
                                                    }
                                                    if (matchedPropertyName != null)
                                                    {
                                                        // An empty point number fails to parse and leaves
                                                        // pointNo 0. The angle is then reset to -1 for point
                                                        // 0 or 0 otherwise, and for the EndCode form
                                                        // replaced by the parsed code. Example:
                                                        // AttachmentPoint2:EndCode180 Y with value 3.5 gives
                                                        // point 2, axis Y, value 3.5 and direction 180.
                                                        int.TryParse(matchedPropertyName.Groups[PointNo].Value.ToString(), out pointNo);
                                                        pointAngle = pointNo == 0 ? -1 : 0;
 
                                                        if (isDoubleMatch)
                                                        {
                                                            double.TryParse(matchedPropertyName.Groups[PointAngle].Value.ToString(), out pointAngle);
                                                        }
                                                        pointAxis = matchedPropertyName.Groups[PointAxis].Value;
                                                        // A value that does not parse as a number is still
                                                        // passed to SetPoint, with success false.
                                                        success = double.TryParse(dynProp.Value.ToString(), out value);
                                                        symbolInfo.SetPoint(pointNo, pointAxis, value, success);
                                                        symbolInfo.SetDirection(pointNo, pointAngle);
                                                    }
                                                }
                                                catch (ArgumentException ex)
                                                {
                                                    // in case matched match property values are invalid
                                                }
                                            }
                                        }
                                        // Attachment points 1 and 2 must both be complete in 2D,
                                        // otherwise the symbol is rejected and nothing is cached.
                                        if (!symbolInfo.IsValidPoint2d(1) || !symbolInfo.IsValidPoint2d(2))
                                        {
                                            return false;
                                        }

                                        offsetAp1 = symbolInfo.OffsetAp1;
                                        offsetAp2 = symbolInfo.OffsetAp2;

                                        // The flag is copied into symbolInfo so a cached entry can
                                        // fill every output of GetSymbolInfo on its own.
                                        symbolInfo.ScaleOnInsert = scaleOnInsert;
                                        return true;
                                    }
                                }
                            }
                        }
                    }
                    transaction.Commit();
                }
            }
            catch (System.Exception ex)
            {
            }
            // Any exception, or a path that found no usable style, gives false.
            return false;
        }

        public static void SymbolInfoCacheClear()
        {
            // Empties the symbol cache so later lookups read the style dictionaries again.
            _symbolInfoCache.Clear();
        }

        /// <summary>
        /// Check is running AutoCAD ist P3D not P&ID
        /// </summary>
        /// <returns></returns>
        public static bool IsP3D()
        {
            // Reads ProductId under the machine registry root key of the running product and tests
            // its ending. When the key or value is missing, empty or cannot be read, the method
            // returns true.
            string productKey = GetProductKey();
            try
            {
                RegistryKey rKey = Registry.LocalMachine.OpenSubKey(productKey);
                if (rKey != null)
                {
                    string s = rKey.GetValue("ProductId") as string;
                    if (!string.IsNullOrEmpty(s))
                    {
                        // The result is only whether the text ends with this suffix; the suffix is
                        // not interpreted anywhere in this class.
                        return s.EndsWith("17");
                    }
                }
            }
            catch (System.Exception ex)
            {
                Log.Error($"[IsP3DAutoCAD]", ex);
            }
            return true;
        }

        public static string GetProductKey()
        {
            // Registry path under HKEY_LOCAL_MACHINE used by IsP3D.
            return HostApplicationServices.Current.MachineRegistryProductRootKey;
        }

        /// <summary>
        /// Open current Project or Background Drawing
        /// </summary>
        /// <param name="dwgGuid"></param>
        /// <param name="dwgFile"></param>
        /// <param name="activateDocument"></param>
        /// <param name="createIfNotExists"></param>
        /// <returns></returns>
        public static Autodesk.AutoCAD.ApplicationServices.Document OpenDrawing(Autodesk.ProcessPower.ProjectManager.Project project, string dwgGuid, string dwgFile, bool activateDocument, out bool dwgOpened)
        {
            // Asks the part's data links manager for the drawing by its Guid; if it reports the
            // database is not open, the file at dwgFile is opened instead. dwgOpened ends true
            // only when the drawing was already open.
            Autodesk.AutoCAD.ApplicationServices.Document doc = null;
            DataLinksManager datamng = project.DataLinksManager;
            int drawingId = datamng.GetDrawingId(dwgGuid);
            dwgOpened = false;

            try
            {
                Autodesk.AutoCAD.DatabaseServices.Database db = datamng.GetDrawing(drawingId);
                dwgOpened = true;
                doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.GetDocument(db);
            }
            catch (DLException dlEx)
            {
                if (dlEx.ErrorCode == DLStatus.DatabaseNotOpen)
                {
                    dwgOpened = false;
                }
                else
                {
                    // Any other data link error is rethrown as a general exception, with the
                    // original as the inner exception.
                    throw new Exception(dlEx.Message, dlEx);
                }
            }

            if (!dwgOpened)
            {
                // A missing file throws FileNotFoundException before any open attempt.
                if (!System.IO.File.Exists(dwgFile))
                {
                    throw new System.IO.FileNotFoundException(dwgFile);
                }
                // activateDocument is applied only in the branch for a drawing that was already
                // open, not to a document opened here.
                doc = Application.DocumentManager.Open(dwgFile, false);
            }
            else
            {
                if (activateDocument && doc != null && !doc.IsActive)
                {
                    if (Application.DocumentManager.MdiActiveDocument != doc)
                    {
                        Application.DocumentManager.MdiActiveDocument = doc;
                    }
                }
            }

            return doc;
        }
        #endregion

        #region Drawing properties
        public static Dictionary<string, string> GetDrawingCategoryNames(Autodesk.ProcessPower.ProjectManager.Project prj = null)
        {
            if (prj == null)
            {
                // With no part given, the current project's PnId part is used.
                prj = PlantApplication.CurrentProject.ProjectParts[@"PnId"];
            }
            Dictionary<string, string> categoryDict = new Dictionary<string, string>();
            try
            {
                // Maps category name to display name; a part without categories gives an empty
                // dictionary, and any error leaves whatever was collected before it.
                if (prj.HasDrawingPropertyCategories)
                {
                    List<DrawingCategory> cats = prj.GetDrawingCategoryMetadata();
                    if (cats != null)
                    {
                        foreach (var cat in cats)
                        {
                            categoryDict[cat.Name] = cat.DisplayName;
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
            }
            return categoryDict;
        }

        /// <summary>
        /// Builds a map from column or field name to display text for every drawing property in the
        /// given categories, defaulting to the PnId part and all its categories.
        /// </summary>
        public static Dictionary<string, string> GetDrawingPropertyNames(Autodesk.ProcessPower.ProjectManager.Project prj = null, Dictionary<string, string> categories = null, List<string> ignoreCategories = null, bool isMiscProject = false)
        {
            if (prj == null)
            {
                prj = PlantApplication.CurrentProject.ProjectParts[@"PnId"];
            }

            // A null or empty categories map means all categories of the part are used.
            if (categories == null || categories.Count == 0)
            {
                categories = GetDrawingCategoryNames(prj);
            }

            var propertyDict = new Dictionary<string, string>();

            if (ignoreCategories == null)
            {
                ignoreCategories = new List<string>();
            }

            foreach (KeyValuePair<string, string> cat in categories)
            {

                if (isMiscProject)
                {
                    // For a miscellaneous project the PnPDrawings columns are read directly,
                    // matched by the category name followed by an underscore; no visibility filter
                    // applies in this branch.
                    foreach (PnPColumn col in prj.DataLinksManager.GetPnPDatabase().Tables["PnPDrawings"].AllColumns)
                    {
                        if (col.Name.StartsWith(cat.Key + "_"))
                        {
                            var colName = col.Name;
                            string displayName = colName;
                            // The four PPM suffixes get fixed resource keys as display text; every
                            // other matching column shows its own column name.
                            if (colName.EndsWith("PPM_NodeDisplay"))
                            {
                                displayName = "PlantTools.PPM.NodeDisplay";
                            }
                            else if (colName.EndsWith("PPM_Category"))
                            {
                                displayName = "PlantTools.PPM.Category";
                            }
                            else if (colName.EndsWith("PPM_Version"))
                            {
                                displayName = "PlantTools.PPM.Version";
                            }
                            else if (colName.EndsWith("PPM_Revision"))
                            {
                                displayName = "PlantTools.PPM.Revision";
                            }
                            propertyDict[colName] = displayName;
                        }
                    }
                    continue;
                }

                // Otherwise the part's property metadata is filtered by user visibility and keyed
                // by the categorized field name built from category and property name.
                foreach (DrawingProperty prop in prj.GetDrawingPropertyMetadata(cat.Key))
                {
                    if (PropertyUtils.IsCategorizedPropertyVisibleToUser("PnPDrawings", cat.Key, prop.Name))
                    {
                        var fieldName = CategorizedPropertyValue.GetCategoryFieldName(cat.Key, prop.Name);
                        propertyDict[fieldName] = prop.DisplayName;
                    }
                }
            }
            return propertyDict;
        }
        #endregion

        #region Classes/ClassProperties
        /// <summary>
        /// Writes the display name into the table's display name attribute, when the table has one,
        /// and into the project string table, adding the P3D string table when isP3D is set.
        /// Callers still have to save the string tables, as CreateClass does.
        /// </summary>
        private static void SetTableDisplayName(Autodesk.ProcessPower.ProjectManager.Project prj, PnPTable table, string displayName, bool isP3D)
        {
            if (table.GetTableAttributeNames().Contains(PnPDatabase.DisplayNameAttribute))
            {
                //This will ensure that a copy is made in the localized string table if the attribute is a reference into it
                //We do not need to remember the instance returned from this call since we update this in a call to SetLocalizedString below anyway
                string attrType = table.GetTableAttributeType(PnPDatabase.DisplayNameAttribute);
                table.SetTableAttribute(PnPDatabase.DisplayNameAttribute, displayName, attrType);
            }

            //Update the localized string as well 
            AppStringTableReader.StringTableType stringTableType;
            if (isP3D)
            {
                // The flags are combined so one SetLocalizedString call updates both string
                // tables.
                stringTableType = AppStringTableReader.StringTableType.ProjectStringTable | AppStringTableReader.StringTableType.P3dStringTable;
            }
            else
            {
                stringTableType = AppStringTableReader.StringTableType.ProjectStringTable;
            }
            prj.OwnerPlantProject.GetStringTableReader().SetLocalizedString(stringTableType, table.Name, null, displayName);
        }


        /// <summary>
        /// Creates a new class derived from the given base class, or updates the display name of an existing one
        /// </summary>
        /// <param name="project"></param>
        /// <param name="className"></param>
        /// <param name="classDisplayName"></param>
        /// <param name="isP3D"></param>
        public static bool CreateClass(Autodesk.ProcessPower.ProjectManager.Project project, string baseClassName, string className, string classDisplayName, bool isP3D)
        {
            // All name checks run before the database is touched, each throwing with a resource
            // message: non-empty name and display name, allowed characters, at most 255 characters
            // each, no leading digit and no PnP prefix in any case.
            if (string.IsNullOrEmpty(className))
            {
                throw new Exception(PlantToolsResources.CreateClasses_NewClassNameEmpty);
            }
            if (string.IsNullOrEmpty(classDisplayName))
            {
                throw new Exception(PlantToolsResources.CreateClasses_NewClassDisplayNameEmpty);
            }
            if (!Autodesk.ProcessPower.PnPProjectSetup.Util.CheckValidCharactersForClassOrPropertyName(className))
            {
                throw new Exception(PlantToolsResources.CreateClasses_NewClassNameInvalidChars);
            }
            if (className.Length > 255)
            {
                throw new Exception(PlantToolsResources.CreateClasses_NewClassNameTooLong);
            }
            if (classDisplayName.Length > 255)
            {
                throw new Exception(PlantToolsResources.CreateClasses_NewClassDisplayNameTooLong);
            }
            // Safe to index because an empty name was rejected above.
            if (Char.IsNumber(className[0]))
            {
                throw new Exception(PlantToolsResources.CreateClasses_NewClassNameStartsWithNumber);
            }
            if (className.Length > 2 && className.StartsWith("PnP", StringComparison.CurrentCultureIgnoreCase))
            {
                throw new Exception(String.Format(PlantToolsResources.CreateClasses_NewClassNameStartsWithPnP, "PnP"));
            }

            //create a new class with name as specified in the className value
            PnPDatabase pnpDatabase = project.DataLinksManager.GetPnPDatabase();

            PnPTable table;
            // An existing class is reused only if it derives from the same base; then only its
            // display name is updated and the part saved.
            if (pnpDatabase.Tables.Contains(className))
            {
                table = pnpDatabase.Tables[className];
                if (table.BaseTable.Name != baseClassName)
                {
                    throw new Exception(String.Format(PlantToolsResources.CreateClasses_NewClassAlreadyDefinedDifferentBase, className, table.BaseTable.Name));
                }
            }
            else
            {
                var basePnPTable = pnpDatabase.Tables[baseClassName];
                // The new table inherits the base table's columns; the ClassName and Description
                // default values become the new class name where those columns exist.
                table = new PnPTable(className, basePnPTable, false);
                pnpDatabase.Tables.Add(table);
                //update the value of the ClassName column to be the new className:
                if (table.AllColumns.Contains("ClassName"))
                {
                    table.SetColumnAttribute("ClassName", "VALUE", className);
                }
                //update the value of the Description column to be the new className:
                if (table.AllColumns.Contains("Description"))
                {
                    table.SetColumnAttribute("Description", "VALUE", className);
                }

                //If we are in P3D then we are done.  In P&ID, we need to copy symbols/styles and create the PnIDCommands.Substitutions.Palette.xml file
                if (!isP3D)
                {
                    //Copy all the LocalizedMessageStringTable entries from the base table to the new class:
                    var appStrTableReader = project.OwnerPlantProject.GetStringTableReader();

                    // Each non-system column gets a localized display name under the new class,
                    // taken from the project string table or else from the column's display name
                    // attribute; columns with neither are skipped.
                    foreach (PnPColumn column in table.AllColumns)
                    {
                        if (!column.IsSystem)
                        {
                            //Get the display name of the base property (in the base class):
                            string displayName = string.Empty;
                            if (!appStrTableReader.FindLocalizedString(AppStringTableReader.StringTableType.ProjectStringTable, table.Name, column.Name, ref displayName))
                            {
                                displayName = table.GetColumnAttribute(column.Name, PnPDatabase.DisplayNameAttribute);
                            }
                            if (!string.IsNullOrEmpty(displayName))//All column names should have a localized display name
                            {
                                appStrTableReader.SetLocalizedString(AppStringTableReader.StringTableType.ProjectStringTable, table.Name, column.Name, displayName);
                            }
                        }
                    }

                    //Create new rows for each base symbol in the new class (makes the symbols available - otherwise you cannot use the new class to place symbols)
                    SymbolListUtility.copySymbolsList_NewClass(project, pnpDatabase, className, baseClassName);
                }
                // Checked after the P&ID steps, so a table that is not in the database aborts
                // before any schema or metadata change is accepted.
                if (!pnpDatabase.Tables.Contains(className))
                {
                    throw new Exception(String.Format(PlantToolsResources.CreateClasses_FailedToCreateClass, className));
                }
            }

            // Metadata, schema and string table changes are committed first. In P&ID the
            // substitution palette is then regenerated, and finally the part and the owning plant
            // project are saved; only the part's save result is returned.
            SetTableDisplayName(project, table, classDisplayName, isP3D);
            project.DataLinksManager.AcceptMetadataChanges();
            pnpDatabase.AcceptSchemaChanges();
            project.OwnerPlantProject.GetStringTableReader().SaveStringTables();
            if (!isP3D)
            {
                Autodesk.ProcessPower.PnIDGUIUtil.Util.CreateSubstitutionPaletteXML(true, true);
            }
            bool success = project.Save();
            project.OwnerPlantProject.Save();
            return success;
        }

        #endregion


        public static string ProjectUnit
        {
            get
            {
                // Derived once: mm, or in when the Piping part uses English units. The cached text
                // stays through project changes until the setter changes it.
                if (_projectUnit == null)
                {
                    _projectUnit = "mm";
                    var p = GetCurrentProjectPipingPart();
                    var projectUnits = p.ProjectUnitsType;
                    if (projectUnits == ProjectUnitsType.English)
                    {
                        _projectUnit = "in";
                    }
                }
                return _projectUnit;
            }
            set
            {
                _projectUnit = value;
            }
        }

        public static string ProjectWeightUnit
        {
            get
            {
                return _projectWeightUnit;
            }
            set
            {
                _projectWeightUnit = value;
            }
        }

        /// <summary>
        /// The getter returns the same list instance the setter stored, so a caller that changes
        /// the list changes it for every user.
        /// </summary>
        public static List<string> ProjectPartsDefinition
        {
            get
            {
                return _projectPartsDefinition;
            }
            set
            {
                _projectPartsDefinition = value;
            }
        }

        public static void AttachAllModuleEvents()
        {
            // A shared settings flag keeps this to a single run; removing each handler before
            // adding it also prevents a double subscription.
            if (!PlantToolsAllModule.AllModuleSettings.AreAllModuleEventsSet)
            {
                Log.Debug(PlantToolsCommon.StringUtils.DebuStartEndMsg("Set All Module Events"));
                PlantApplication.CurrentProjectOpenedEvent -= OnPlantApplication_CurrentProjectOpenedEvent;
                PlantApplication.CurrentProjectOpenedEvent += OnPlantApplication_CurrentProjectOpenedEvent;

                PlantApplication.CurrentProjectToBeClosedEvent -= OnPlantApplication_CurrentProjectToBeClosedEvent;
                PlantApplication.CurrentProjectToBeClosedEvent += OnPlantApplication_CurrentProjectToBeClosedEvent;
                PlantToolsAllModule.AllModuleSettings.AreAllModuleEventsSet = true;
            }
        }

        public static void DetachAllModuleEvents()
        {
            // The flag is cleared first, then both project handlers are removed; document and
            // command handlers already attached stay until the project closes or the documents are
            // destroyed.
            if (PlantToolsAllModule.AllModuleSettings.AreAllModuleEventsSet)
            {
                Log.Debug(PlantToolsCommon.StringUtils.DebuStartEndMsg("Detach All Module Events"));
                PlantToolsAllModule.AllModuleSettings.AreAllModuleEventsSet = false;
                PlantApplication.CurrentProjectOpenedEvent -= OnPlantApplication_CurrentProjectOpenedEvent;
                PlantApplication.CurrentProjectToBeClosedEvent -= OnPlantApplication_CurrentProjectToBeClosedEvent;
            }
        }

        /// <summary>
        /// On project open, document create and destroy handlers are wired, again by
        /// remove-then-add. Documents already open at this point get no command handlers from here.
        /// </summary>
        private static void OnPlantApplication_CurrentProjectOpenedEvent()
        {
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentCreated -= OnDocumentCreated;
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentCreated += OnDocumentCreated;

            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentToBeDestroyed -= OnDocumentToBeDestroyed;
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentToBeDestroyed += OnDocumentToBeDestroyed;

            List<Autodesk.ProcessPower.ProjectManager.Project> projects = new List<Autodesk.ProcessPower.ProjectManager.Project>();
            projects.Add(PlantApplication.CurrentProject.ProjectParts["PnId"]);
            projects.Add(PlantApplication.CurrentProject.ProjectParts["Piping"]);

            foreach (var project in projects)
            {
                // Both the PnId and Piping databases get the base column check from ACPDatabase on
                // every project open.
                ACPDatabase.CheckTableBaseColumns(project.DataLinksManager.GetPnPDatabase());
            }
        }

        private static void OnPlantApplication_CurrentProjectToBeClosedEvent()
        {
            try
            {
                // Clears the migrated id data shared through ACPDatabase and unwires the document
                // handlers; errors are logged, not thrown.
                ACPDatabase.MigratedPnpIds = null;
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentCreated -= OnDocumentCreated;
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentToBeDestroyed -= OnDocumentToBeDestroyed;
            }
            catch (System.Exception ex)
            {
                Log.Error(ex.Message, ex);
            }
        }

        private static void OnDocumentCreated(object sender, DocumentCollectionEventArgs e)
        {
            // Wires the audit hooks on each new document, removing them first so a handler is
            // never attached twice.
            e.Document.CommandWillStart -= OnDocCommandWillStart_AuditNPO;
            e.Document.CommandWillStart += OnDocCommandWillStart_AuditNPO;

            e.Document.CommandEnded -= OnCommandCommandEnded_AuditNPO;
            e.Document.CommandEnded += OnCommandCommandEnded_AuditNPO;
        }

        private static void OnDocumentToBeDestroyed(object sender, DocumentCollectionEventArgs e)
        {
            // Unwires the same two command handlers before the document goes away.
            e.Document.CommandWillStart -= OnDocCommandWillStart_AuditNPO;
            e.Document.CommandEnded -= OnCommandCommandEnded_AuditNPO;
        }

        private static void OnDocCommandWillStart_AuditNPO(object sender, CommandEventArgs e)
        {
            // When AUDITPROJECT starts and no audit is recorded yet, the PnId data links manager
            // starts reporting to the capture handler; the flag keeps a second start from wiring
            // it again.
            if ("AUDITPROJECT".Equals(e.GlobalCommandName) && !_isAuditRunning)
            {
                DataLinksManager dataLinksManager = PlantApplication.CurrentProject.ProjectParts[PnId].DataLinksManager;
                dataLinksManager.DataLinkOperationOccurred -= OnDataLinksManager_DataLinkOperationOccurred_AuditNPO;
                dataLinksManager.DataLinkOperationOccurred += OnDataLinksManager_DataLinkOperationOccurred_AuditNPO;
                _isAuditRunning = true;
            }
        }

        /// <summary>
        /// A must be, to reinsert relations/part if row is recreated after the delete
        /// like cable connection relationship in NPO
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public static void OnCommandCommandEnded_AuditNPO(object sender, CommandEventArgs e)
        {
            // The listener is removed and the flag cleared before anything is restored, so the
            // capture handlers no longer add to the saved state.
            if ("AUDITPROJECT".Equals(e.GlobalCommandName))
            {
                DataLinksManager dataLinksManager = PlantApplication.CurrentProject.ProjectParts[PnId].DataLinksManager;
                dataLinksManager.DataLinkOperationOccurred -= OnDataLinksManager_DataLinkOperationOccurred_AuditNPO;
                _isAuditRunning = false;

                // Restoring needs both saved relationships and saved rows; if either is null,
                // nothing is restored, but the saved state is still cleared at the end.
                if (_acpRelationShipsSave != null && _rowSave != null)
                {
                    PnPDatabase pnpDatabase = dataLinksManager.GetPnPDatabase();
                    PnPRowIdArray rowIdArray = new PnPRowIdArray();
                    foreach (var item in _rowSave)
                    {
                        int rowId = -1;
                        int oldRowId = item.Key;
                        Dictionary<string, Dictionary<string, object>> itemValue = item.Value;
                        Dictionary<string, Dictionary<string, object>> relationToDo = null;
                        // Only deleted rows that also had data links saved are recreated; other
                        // saved rows are dropped.
                        if (_linkSave != null && _linkSave.ContainsKey(oldRowId))
                        {
                            relationToDo = _linkSave[oldRowId];
                        }
                        if (relationToDo != null)
                        {
                            string tableName = null;
                            Dictionary<string, object> columns = null;

                            // Each saved table entry becomes a new row with its writable column
                            // values. rowId ends as the id of the last row added for this old id,
                            // and every new id is collected for AcceptChanges.
                            foreach (var tablecol in itemValue)
                            {
                                tableName = tablecol.Key;
                                columns = tablecol.Value;
                                PnPTable pnpTable = pnpDatabase.Tables[tableName];

                                PnPRow pnpRow = pnpTable.NewRow();
                                foreach (var colVal in columns)
                                {
                                    pnpRow.SetPropertyValue(colVal.Key, colVal.Value);
                                }
                                pnpTable.Rows.Add(pnpRow);
                                rowId = pnpRow.RowId;
                                rowIdArray.AddLast(rowId);
                            }
                            foreach (var tablecol in relationToDo)
                            {
                                tableName = tablecol.Key;
                                columns = tablecol.Value;
                                PnPTable pnpTable = pnpDatabase.Tables[tableName];

                                PnPRow pnpRow = pnpTable.NewRow();
                                foreach (var colVal in columns)
                                {
                                    var val = colVal.Value;
                                    // Any link value whose text equals the old row id is replaced
                                    // by the new id. Example: row 42 is deleted and recreated as
                                    // 97, so a link column holding 42 is written as 97.
                                    if ($"{oldRowId}".Equals($"{val}"))
                                    {
                                        val = rowId;
                                    }
                                    pnpRow.SetPropertyValue(colVal.Key, val);
                                }
                                pnpTable.Rows.Add(pnpRow);
                                rowIdArray.AddLast(pnpRow.RowId);
                            }

                            if (_acpRelationShipsSave != null && _acpRelationShipsSave.ContainsKey(oldRowId))
                            {
                                tableName = null;
                                columns = null;
                                foreach (var relCons in _acpRelationShipsSave[oldRowId])
                                {
                                    // The keys RelationshipName, Role1, RowId1, Role2 and RowId2
                                    // match those written by the RelationshipDeleting capture; an
                                    // end that pointed at the old row is redirected to the new row
                                    // before Relate.
                                    string relationShipName = relCons.Value["RelationshipName"].ToString();
                                    columns = relCons.Value;
                                    string role1 = columns["Role1"].ToString();
                                    var rIdHelp = Convert.ToInt32(columns["RowId1"]);
                                    int rowId1 = rIdHelp == oldRowId ? rowId : rIdHelp;

                                    string role2 = columns["Role2"].ToString();
                                    rIdHelp = Convert.ToInt32(columns["RowId2"]);
                                    int rowId2 = rIdHelp == oldRowId ? rowId : rIdHelp;

                                    dataLinksManager.Relate(relationShipName, role1, rowId1, role2, rowId2);

                                    // After relating, the new relationship is found among rowId2's
                                    // relationships by type name and the row in role1, and its
                                    // saved property values are written back.
                                    var relations = pnpDatabase.SelectRowRelationships(rowId2);
                                    foreach (PnPRelationship relation in relations)
                                    {
                                        if (relation.RelationshipType.Name.Equals(relationShipName) && relation[role1] == rowId1)
                                        {
                                            PnPRelationshipPropertyValues propertyVals = relation.PropertyValues;
                                            if (relation.RelationshipType.Properties != null)
                                            {
                                                foreach (PnPRelationshipProperty item2 in relation.RelationshipType.Properties)
                                                {
                                                    propertyVals[item2.Name] = columns[item2.Name];
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // All new rows and link rows are accepted in a single call.
                    if (rowIdArray != null && rowIdArray.Count > 0)
                    {
                        pnpDatabase.AcceptChanges(rowIdArray);
                    }
                }
            }
            // The saved state is reset at every command end in a wired document, whether or not it
            // was AUDITPROJECT.
            _acpRelationShipsSave = null;
            _rowSave = null;
            _linkSave = null;
        }

        private static void OnDataLinksManager_DataLinkOperationOccurred_AuditNPO(object sender, DataLinkEventArgs e)
        {
            try
            {
                // Dispatches on the data link action; other actions are ignored, and any error in
                // a capture is logged so the audit itself continues.
                PnPDatabase pnpDatabase = (sender as DataLinksManager).GetPnPDatabase();
                switch (e.Action)
                {
                    case DataLinkAction.RowDeleting:
                        OnDataLinksManager_DataLinkOperationOccurred_AuditNPO_RowDeleting(pnpDatabase, e);
                        break;
                    case DataLinkAction.Unlinking:
                        OnDataLinksManager_DataLinkOperationOccurred_AuditNPO_Unlinking(pnpDatabase, e);
                        break;
                    case DataLinkAction.RelationshipDeleting:
                        OnDataLinksManager_DataLinkOperationOccurred_AuditNPO_RelationshipDeleting(pnpDatabase, e);
                        break;
                }
            }
            catch (System.Exception ex)
            {
                Log.Error($"{ex.Message}", ex);
            }
        }

        private static void OnDataLinksManager_DataLinkOperationOccurred_AuditNPO_RowDeleting(PnPDatabase pnpDatabase, DataLinkEventArgs e)
        {
            PnPRow row = pnpDatabase.GetRow(e.RowId);
            if (_rowSave == null)
            {
                _rowSave = new Dictionary<int, Dictionary<string, Dictionary<string, object>>>();
            }
            Dictionary<string, Dictionary<string, object>> tableColVal = null;
            if (_rowSave.ContainsKey(e.RowId))
            {
                tableColVal = _rowSave[e.RowId];
            }
            else
            {
                tableColVal = new Dictionary<string, Dictionary<string, object>>();
            }
            Dictionary<string, object> colValues = null;
            if (tableColVal.ContainsKey(row.Table.Name))
            {
                colValues = tableColVal[row.Table.Name];
            }
            else
            {
                colValues = new Dictionary<string, object>();
            }
            foreach (PnPColumn col in row.Table.AllColumns)
            {
                if (!col.IsReadOnly && !col.IsAutogenerated && !col.IsSystem)
                {
                    string name = col.Name;
                    colValues[name] = row[name];
                }
            }
            tableColVal[row.Table.Name] = colValues;
            _rowSave[e.RowId] = tableColVal;
        }

        private static void OnDataLinksManager_DataLinkOperationOccurred_AuditNPO_Unlinking(PnPDatabase pnpDatabase, DataLinkEventArgs e)
        {
            // Finds PnPDataLinks rows whose RowId column equals the unlinked row id and saves
            // their writable columns under that row id, merging rows of the same table into one
            // value set keyed by table name.
            string rowFilter = string.Format("{0}={1}", "RowId", e.RowId);
            PnPRow[] rows = pnpDatabase.Tables["PnPDataLinks"].Select(rowFilter);
            foreach (PnPRow row in rows)
            {
                if (_linkSave == null)
                {
                    _linkSave = new Dictionary<int, Dictionary<string, Dictionary<string, object>>>();
                }
                Dictionary<string, Dictionary<string, object>> tableColVal = null;
                if (_linkSave.ContainsKey(e.RowId))
                {
                    tableColVal = _linkSave[e.RowId];
                }
                else
                {
                    tableColVal = new Dictionary<string, Dictionary<string, object>>();
                }
                Dictionary<string, object> colValues = null;
                if (tableColVal.ContainsKey(row.Table.Name))
                {
                    colValues = tableColVal[row.Table.Name];
                }
                else
                {
                    colValues = new Dictionary<string, object>();
                }
                foreach (PnPColumn col in row.Table.AllColumns)
                {
                    if (!col.IsReadOnly && !col.IsAutogenerated && !col.IsSystem)
                    {
                        string name = col.Name;
                        colValues[name] = row[name];
                    }
                }
                tableColVal[row.Table.Name] = colValues;
                _linkSave[e.RowId] = tableColVal;
            }
        }

        private static void OnDataLinksManager_DataLinkOperationOccurred_AuditNPO_RelationshipDeleting(PnPDatabase pnpDatabase, DataLinkEventArgs e)
        {
            var cRel = e.Relationship;
            if (_acpRelationShipsSave == null)
            {
                _acpRelationShipsSave = new Dictionary<int, Dictionary<string, Dictionary<string, object>>>();
            }
            // Saves the relationship type and both ends under keys that
            // OnCommandCommandEnded_AuditNPO reads back by name.
            Dictionary<string, object> relValues = new Dictionary<string, object>
            {
                { "RelationshipName", cRel.Type },
                { nameof(cRel.Role1), cRel.Role1 },
                { nameof(cRel.RowId1), cRel.RowId1 },
                { nameof(cRel.Role2), cRel.Role2 },
                { nameof(cRel.RowId2), cRel.RowId2 }
            };

            // Property values are copied from the live relationship of the same type whose role1
            // row matches, found through rowId2's relationships.
            var relations = pnpDatabase.SelectRowRelationships(cRel.RowId2);
            foreach (PnPRelationship relation in relations)
            {
                if (relation.RelationshipType.Name.Equals(cRel.Type) && relation[cRel.Role1] == cRel.RowId1)
                {
                    PnPRelationshipPropertyValues propertyVals = relation.PropertyValues;
                    if (relation.RelationshipType.Properties != null)
                    {
                        foreach (PnPRelationshipProperty item in relation.RelationshipType.Properties)
                        {
                            relValues[item.Name] = propertyVals[item.Name];
                        }
                    }
                }
            }

            Dictionary<string, Dictionary<string, object>> tableColVal = null;
            if (_acpRelationShipsSave.ContainsKey(e.RowId))
            {
                tableColVal = _acpRelationShipsSave[e.RowId];
            }
            else
            {
                tableColVal = new Dictionary<string, Dictionary<string, object>>();
            }
            // Stored under the event's row id with a key of type, RowId1 and RowId2 joined by |,
            // such as Type|42|57, so each relationship of that row is kept once.
            tableColVal[cRel.Type + "|" + cRel.RowId1 + "|" + cRel.RowId2] = relValues;
            _acpRelationShipsSave[e.RowId] = tableColVal;
        }

        public static string GetNewPetGuid()
        {
            // Format D gives 32 hex digits in hyphen-separated groups, 36 characters in all.
            return Guid.NewGuid().ToString("D");
        }

        public static string SetPetGuid(PnPRow pnpRow)
        {
            string guid = GetNewPetGuid();
            // Writes a new value to PET_GUID on the given row and returns it.
            pnpRow.SetPropertyValue("PET_GUID", guid);
            return guid;
        }

        public static DataLinksManager GetPipingDataLinksManager()
        {
            // Null when the current project has no Piping part.
            if (PlantApplication.CurrentProject.ProjectParts.Contains(Piping))
            {
                var project = PlantApplication.CurrentProject.ProjectParts[Piping];
                if (project != null)
                {
                    return project.DataLinksManager;
                }
            }
            return null;
        }

        public static int GetLineGroupRowId(PlantObjectId plantObjectId)
        {
            // An invalid id or row id 0 gives 0, the not-found value shared by all three
            // overloads.
            if (plantObjectId.IsValid)
            {
                var entRowId = (int)plantObjectId.RowId;
                if (entRowId != 0)
                {
                    return GetLineGroupRowId(entRowId);
                }
            }
            return 0;
        }

        public static int GetLineGroupRowId(ObjectId objectId)
        {
            // The object's row is looked up through the Piping data links manager; 0 when none is
            // found.
            var entRowId = TryFindRowId(GetPipingDataLinksManager(), objectId);
            if (entRowId != 0)
            {
                return GetLineGroupRowId(entRowId);
            }
            return 0;
        }

        public static int GetLineGroupRowId(int rowId)
        {
            int lineGroupRowId = 0;
            var pipingDataLinksManager = GetPipingDataLinksManager();
            if (pipingDataLinksManager != null)
            {
                try
                {
                    if (rowId > 0)
                    {
                        // Follows P3dLineGroupPartRelationship from the Part role to the LineGroup
                        // role and takes the first related row of type P3dLineGroup; no match, a
                        // non-positive rowId or any error gives 0.
                        PnPRowIdArray lineGroupRow = pipingDataLinksManager.GetRelatedRowIds("P3dLineGroupPartRelationship",
                                                                                                "Part",
                                                                                                rowId,
                                                                                                "LineGroup");
                        if (lineGroupRow != null)
                        {
                            foreach (var item in lineGroupRow)
                            {
                                if (pipingDataLinksManager.IsObjectOfType(item, "P3dLineGroup"))
                                {
                                    lineGroupRowId = item;
                                    break;
                                }
                            }
                        }
                    }
                }
                catch (System.Exception ex)
                {
                }
            }
            return lineGroupRowId;
        }

        /// <summary>
        /// Try find row id on objectId, that pipingDataLinksManager knows, if not a 0 is returned
        /// </summary>
        /// <param name="pipingDataLinksManager"></param>
        /// <param name="objId"></param>
        /// <returns></returns>
        public static int TryFindRowId(DataLinksManager mng, ObjectId objId)
        {
            // 0 stands for not found: a null manager, an object the manager does not know, or any
            // exception.
            if (mng == null)
            {
                return 0;
            }
            try
            {
                return mng.FindAcPpRowId(objId);
            }
            catch (System.Exception)
            {
                return 0;
            }
        }

        public static int GetPipingObjectRowId(ObjectId objId)
        {
            var pipingDataLinksManager = GetPipingDataLinksManager();
            if (pipingDataLinksManager != null)
            {
                // 0 when there is no Piping part or the object has no row.
                return TryFindRowId(pipingDataLinksManager, objId);
            }
            return 0;
        }

        public static string GetPipingObjectClassName(ObjectId objId)
        {
            var pipingDataLinksManager = GetPipingDataLinksManager();
            if (pipingDataLinksManager != null)
            {
                try
                {
                    // Null when there is no Piping part or the manager throws for this object.
                    return pipingDataLinksManager.GetObjectClassname(objId);
                }
                catch (System.Exception)
                {

                }
            }
            return null;
        }

        public static string GetPipingObjectTag(ObjectId objId)
        {
            var pipingDataLinksManager = GetPipingDataLinksManager();
            if (pipingDataLinksManager != null)
            {
                try
                {
                    var entRowId = TryFindRowId(pipingDataLinksManager, objId);
                    if (entRowId != 0)
                    {
                        // Requests only the Tag property; the first returned value is the tag, and
                        // null results when the row or value is missing or any error occurs.
                        System.Collections.Specialized.StringCollection strCol = new System.Collections.Specialized.StringCollection()
                        {
                           "Tag"
                        };
                        var propValues = pipingDataLinksManager.GetProperties(entRowId, strCol, true);
                        if (propValues != null && propValues.Count > 0)
                        {
                            return propValues[0];
                        }
                    }
                }
                catch (System.Exception)
                {

                }
            }
            return null;
        }

        public static bool ArePartsConnected(ObjectId part1, ObjectId part2, Autodesk.AutoCAD.DatabaseServices.Database db)
        {
            // True when part1 and part2 are joined through a connector: rows related to part1 by
            // P3dPartConnection are checked for connector objects in db, and each connector's
            // related parts are searched for part2. Parts related to each other without a
            // connector object between them are not reported; any error gives false.
            var pipingDataLinksManager = GetPipingDataLinksManager();
            if (pipingDataLinksManager != null)
            {
                PnPDatabase pnpDatabase = pipingDataLinksManager.GetPnPDatabase();
                if (pnpDatabase != null)
                {
                    try
                    {
                        if (pnpDatabase.RelationshipTypes.Contains("P3dPartConnection"))
                        {
                            PnPRelationshipType partConnectionType = pnpDatabase.RelationshipTypes["P3dPartConnection"];
                            var rowId1 = TryFindRowId(pipingDataLinksManager, part1);
                            var rowId2 = TryFindRowId(pipingDataLinksManager, part2);
                            if (rowId1 != 0 && rowId2 != 0)
                            {
                                // Part1 is given as the known end and the related Part2 rows are
                                // returned, here and in the second lookup for the connector.
                                int[] connectedRowIds = partConnectionType.FindRelatedRows(new KeyValuePair<string, int>("Part1", rowId1), "Part2");
                                if (connectedRowIds != null && connectedRowIds.Length > 0)
                                {
                                    foreach (int connectedRowId in connectedRowIds)
                                    {
                                        var objIds = pipingDataLinksManager.FindAcPpObjectIds(connectedRowId);
                                        foreach (var objId in objIds)
                                        {
                                            // Each stored object id of the related row is
                                            // converted into an ObjectId of db; null results are
                                            // skipped.
                                            var newId = pipingDataLinksManager.MakeAcDbObjectId(objId, db);
                                            if (!newId.IsNull && IsPnP3dConnector(newId))
                                            {
                                                var rtPart = TryFindRowId(pipingDataLinksManager, newId);
                                                var connectedRowId2 = partConnectionType.FindRelatedRows(new KeyValuePair<string, int>("Part1", rtPart), "Part2");
                                                foreach (int connectedRow2 in connectedRowId2)
                                                {
                                                    if (connectedRow2 == rowId2)
                                                    {
                                                        return true;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (System.Exception)
                    {

                    }
                }
            }

            return false;
        }

        public static bool IsPnP3dConnector(ObjectId id)
        {
            // Matches the DXF class name of the object's runtime class, ignoring case, without
            // opening the object.
            return "AcPpConnector".Equals(id.ObjectClass.DxfName, StringComparison.InvariantCultureIgnoreCase);
        }

        public static double GetMatchingPipeOD(SpecPort port)
        {
            double matchingPipeOd = 0d;
            // 0 when the port lacks MatchingPipeOd or the stored value is not a boxed double; a
            // boxed integer, for instance, also gives 0.
            if (port.PropNames.Contains("MatchingPipeOd"))
            {
                var value = port.PropValue("MatchingPipeOd");
                if (value is double)
                {
                    matchingPipeOd = (double)value;
                }
            }
            return matchingPipeOd;
        }

        public static PnPProjectFile FindProjectDrawingByActiveDocument()
        {
            string currentDrawingName = null;
            return  FindProjectDrawingByActiveDocument(out currentDrawingName);
        }

        public static PnPProjectFile FindProjectDrawingByActiveDocument(out string currentDrawingName)
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // The name is set only for a named drawing, so an unsaved drawing gives null even
            // though the lookup still runs.
            currentDrawingName = doc != null && doc.IsNamedDrawing ? doc.Name : null;
            return FindProjectDrawingByDocument(doc);
        }

        public static PnPProjectFile FindProjectDrawingByDocument(Autodesk.AutoCAD.ApplicationServices.Document document, Autodesk.ProcessPower.ProjectManager.Project project)
        {
            if (document == null)
            {
                return null;
            }
            // Misc project drawings are matched by resolved local path equal to the document name;
            // other parts are matched through the data links drawing id.
            if (project is MiscProject)
            {
                return project.GetDwgByLocalResolvedPath(document.Name);
            }
            return FindProjectDrawingByDatabase(document.Database, project);
        }

        public static PnPProjectDrawing FindProjectDrawingByDatabase(Autodesk.AutoCAD.DatabaseServices.Database database)
        {
            if (database == null)
            {
                return null;
            }
            if (PlantApplication.CurrentProject == null)
            {
                return null;
            }
            // Searches every part of the current project and returns the first drawing found; null
            // without a current project.
            foreach (Autodesk.ProcessPower.ProjectManager.Project project in PlantApplication.CurrentProject.ProjectParts)
            {

                var drawing = FindProjectDrawingByDatabase(database, project);
                if (drawing != null)
                {
                    return drawing;
                }
            }
            return null;
        }

        public static PnPProjectDrawing FindProjectDrawingByDatabase(Autodesk.AutoCAD.DatabaseServices.Database database, Autodesk.ProcessPower.ProjectManager.Project project)
        {
            if (database != null)
            {
                int drawingId = project.DataLinksManager.GetDrawingId(database);
                // A drawing id of 0 or less means the database is not a drawing of this part.
                if (drawingId > 0)
                {
                    return project.FindProjectItem(drawingId) as PnPProjectDrawing;
                }
            }
            return null;
        }

        public static PnPProjectFile FindProjectDrawingByDocument(Autodesk.AutoCAD.ApplicationServices.Document document)
        {
            if (document == null)
            {
                return null;
            }
            if (PlantApplication.CurrentProject == null)
            {
                return null;
            }
            foreach (Autodesk.ProcessPower.ProjectManager.Project project in PlantApplication.CurrentProject.ProjectParts)
            {

                // Same first-match search as the database variant, but by document, so misc
                // project parts are matched by path.
                var drawing = FindProjectDrawingByDocument(document, project);
                if (drawing != null)
                {
                    return drawing;
                }
            }
            return null;
        }

        public static string GetPnPDrawingTypeProperty(PnPRow row)
        {
            string r = null;
            try
            {
                if (row != null && row.Table.AllColumns.Contains("PnPType"))
                {
                    object obj = row["PnPType"];
                    // Null and DBNull both give null; otherwise the text is trimmed. Errors are
                    // logged and rethrown.
                    if (obj != null && obj != DBNull.Value)
                    {
                        r = obj.ToString().Trim();
                    }
                }
                return r;
            }
            catch (System.Exception ex)
            {
                Log.Error(ex.Message, ex);
                throw;
            }
        }

        #endregion

        #region Nested classes

        /// <summary>
        /// HighlightedEntity configuration
        /// </summary>
        private class HighlightedEntity
        {
            /// <summary>
            /// Key for one highlighted entity: document, object id and sub-index (-1 for the whole
            /// entity), compared field by field in StoreLastHighlightedEntity and
            /// UnhighlightPreviousObjects.
            /// </summary>
            public HighlightedEntity(Autodesk.AutoCAD.ApplicationServices.Document document, ObjectId objectId, int subIndex = -1)
            {
                Document = document;
                ObjectId = objectId;
                SubIndex = subIndex;
            }
            public Autodesk.AutoCAD.ApplicationServices.Document Document { get; set; }
            public ObjectId ObjectId { get; set; }
            public int SubIndex { get; set; }
        }
        #endregion
    }
}
