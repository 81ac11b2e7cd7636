/*
 * Dumps the contents of the project's symbol-and-style drawings to the debug log without changing
 * them. The public entry point gathers the SymbolAndStyleDwg databases of the P&ID and piping
 * parts and drops duplicates by file name. For each database it opens one transaction and walks
 * from the named objects dictionary. The private SymbolStyleDb overload opens an object by id and
 * dispatches on its runtime type name: dictionaries recurse into their entries, while asset and
 * line styles are logged through a chain of helpers that mirrors the class hierarchy (specific
 * style, Style, DBObject, Drawable). Each level catches and logs its own exceptions, so one
 * failing object or database does not stop the rest.
 */
using System;
using System.Collections.Generic;
using FenroNor.PlantToolLogger;
using FenroNor.PlantToolsCommon;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.ProjectManager;
using Autodesk.ProcessPower.Styles;
using log4net;

namespace FenroNor.AcPlant.Database
{
    /// <summary>
    /// Holds no state of its own: every member is static and they share only the logger, while the
    /// state of a walk travels in the transaction parameter.
    /// </summary>
    public static class Analyze
    {
        /// <summary>
        /// Evaluated on every access, so each log call asks LogHelper for the logger again instead
        /// of using one cached in a field.
        /// </summary>
        private static ILog Log => LogHelper.Log();

        /// <summary>
        /// Takes no input and returns nothing; results appear only as debug and error log lines. An
        /// error while gathering the projects ends the whole run through the outer catch, while an
        /// error inside one database is caught for that database alone.
        /// </summary>
        public static void SymbolStyleDb()
        {
            Log.Debug(StringUtils.DebuStartEndMsg("Analyze.SymbolStyleDb", true));
            try
            {
                // Keyed by OriginalFileName so that when the P&ID and piping parts point at the
                // same symbol-and-style file, the later assignment overwrites the earlier one and
                // the file is walked once. A null file name would make the indexer throw into the
                // outer catch.
                var dicDwgs = new Dictionary<string, Autodesk.AutoCAD.DatabaseServices.Database>();

                // Order matters only for duplicates: the piping part is added second, so it
                // supplies the database object that is kept for a shared file name.
                var prjs = new List<Autodesk.ProcessPower.ProjectManager.Project>();
                prjs.Add(Project.ProjectUtils.GetCurrentProjectPnIdPart());
                prjs.Add(Project.ProjectUtils.GetCurrentProjectPipingPart());
                foreach (var prj in prjs)
                {
                    var prjSymbolDb = prj.SymbolAndStyleDwg;
                    // A part without a symbol-and-style drawing is skipped rather than stored with
                    // a null value.
                    if (prjSymbolDb != null)
                    {
                        var prjSymbolFullName = prjSymbolDb?.OriginalFileName;
                        dicDwgs[prjSymbolFullName] = prjSymbolDb;
                    }
                }

                foreach (var entry in dicDwgs)
                {
                    var prjSymbolDb = entry.Value;
                    Log.Debug(StringUtils.DebuStartEndMsg($"<{entry.Key}> ({prjSymbolDb})", true));
                    try
                    {
                        // One transaction per database serves the whole recursive walk. Every
                        // object is opened ForRead through it, and the transaction is disposed
                        // without Commit, which aborts it, so the drawing is left unchanged. The
                        // walk has to finish inside this using block, because objects obtained
                        // from the transaction are not valid once it ends.
                        using (var prjSymbolTr = prjSymbolDb.TransactionManager.StartTransaction())
                        {
                            // Starts at the root named objects dictionary with no key, so the
                            // first log lines of each database show an empty key.
                            SymbolStyleDb(prjSymbolTr, prjSymbolDb.NamedObjectsDictionaryId);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex.Message, ex);
                        // do not rethrow - continue with other databases
                    }
                    finally
                    {
                        Log.Debug(StringUtils.DebuStartEndMsg($"<{entry.Key}> ({prjSymbolDb})", false));
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, ex);
            }
            finally
            {
                Log.Debug(StringUtils.DebuStartEndMsg("Analyze.SymbolStyleDb", false));
            }
        }

        /// <summary>
        /// Visits one object id: it opens the object and routes on the runtime class name string,
        /// so only exact names match. A subclass with another name, or any other object type, falls
        /// to the default branch and is only logged. This method is called from the entry point for
        /// the root and from SymbolStyleDb_DBDictionary for each entry, and the two together form a
        /// depth-first recursion through nested dictionaries. entryKey is used only in log lines.
        /// </summary>
        private static void SymbolStyleDb(Transaction prjSymbolTr, ObjectId entryValue,
            string entryKey = null)
        {
            Log.Debug(StringUtils.DebuStartEndMsg($"... Key: <{entryKey}>, Value: <{entryValue}>", true));
            try
            {
                // GetObject throws for an id it cannot open; the catch below logs the exception,
                // so the caller's loop goes on with the next entry.
                var objEnt = prjSymbolTr.GetObject(entryValue, OpenMode.ForRead);
                var objType = objEnt.GetType();
                switch (objType.Name)
                {
                    case "DBDictionary":
                        SymbolStyleDb_DBDictionary(prjSymbolTr, objEnt);
                        break;
                    case "AssetStyle":
                        SymbolStyleDb_AssetStyle(prjSymbolTr, objEnt);
                        break;
                    case "LineStyle":
                        SymbolStyleDb_LineStyle(prjSymbolTr, objEnt);
                        break;
                    default:
                        Log.Debug(StringUtils.DebuStartEndMsg($"...... <{objType}>, <{objEnt}> ({objType.Name})"));
                        break;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, ex);
                // Continue processing
            }
            finally
            {
                Log.Debug(StringUtils.DebuStartEndMsg($"... Key: <{entryKey}>, Value: <{entryValue}>", false));
            }
        }

        /// <summary>
        /// Casts the object to DBDictionary and visits each entry's ObjectId, passing the entry's
        /// key as the label. The explicit cast throws InvalidCastException for any other type, and
        /// the outer handler catches it; a null object stays null and is skipped. The inner try
        /// separates failures during enumeration from the cast. Both levels write paired start and
        /// end markers, and the count shows as 0 when the dictionary is null.
        /// </summary>
        private static void SymbolStyleDb_DBDictionary(Transaction prjSymbolTr, DBObject dbObject)
        {
            var dico_type = dbObject?.GetType();
            Log.Debug(StringUtils.DebuStartEndMsg($"... <{dbObject}> ({dico_type})", true));
            try
            {
                var dico = (DBDictionary)dbObject;
                Log.Debug(StringUtils.DebuStartEndMsg($"<{dico}> ({dico?.Count ?? 0})", true));
                try
                {
                    if (dico != null)
                    {
                        // Enumeration yields DBDictionaryEntry values. Each child goes back
                        // through the dispatcher, so a nested dictionary is fully walked before
                        // the loop moves to the next key.
                        foreach (DBDictionaryEntry dicoEntry in dico)
                        {
                            var key = dicoEntry.Key;
                            var value = dicoEntry.Value;
                            SymbolStyleDb(prjSymbolTr, value, key);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex.Message, ex);
                    // Continue
                }
                finally
                {
                    Log.Debug(StringUtils.DebuStartEndMsg($"<{dico}> ({dico?.Count ?? 0})", false));
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, ex);
                // Continue
            }
            finally
            {
                Log.Debug(StringUtils.DebuStartEndMsg($"... <{dbObject}> ({dico_type})", false));
            }
        }

        /// <summary>
        /// Logs LineStyle-specific properties, then hands the same object to SymbolStyleDb_Style
        /// with isInherited set to true. The base-class properties therefore appear inside this
        /// method's start and end markers instead of opening a new block. The isInherited flag only
        /// suppresses the markers; the property lines are written either way.
        /// </summary>
        private static void SymbolStyleDb_LineStyle(Transaction prjSymbolTr, DBObject dbObject,
            bool isInherited = false)
        {
            var dico_type = dbObject?.GetType();
            if (!isInherited) Log.Debug(StringUtils.DebuStartEndMsg($"... <{dbObject}> ({dico_type})", true));
            try
            {
                // Casting an object that is not a LineStyle throws and lands in the catch; a null
                // passes the cast and is skipped by the check below.
                var lineStyle = (LineStyle)dbObject;
                if (lineStyle != null)
                {
                    Log.Debug(StringUtils.DebuStartEndMsg($"... GapPriority: <{lineStyle.GapPriority}>"));
                    Log.Debug(StringUtils.DebuStartEndMsg($"... ShowFlowDirection: <{lineStyle.ShowFlowDirection}>"));
                    Log.Debug(StringUtils.DebuStartEndMsg($"... FlowArrowStyleId: <{lineStyle.FlowArrowStyleId}>"));
                    Log.Debug(StringUtils.DebuStartEndMsg($"... FlagType: <{lineStyle.FlagType}>"));
                    Log.Debug(StringUtils.DebuStartEndMsg($"... SlineType: <{lineStyle.SlineType}>"));
                    Log.Debug(StringUtils.DebuStartEndMsg($"... MlineStyleId: <{lineStyle.MlineStyleId}>"));
                    SymbolStyleDb_Style(prjSymbolTr, lineStyle, true);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, ex);
                // Continue
            }
            finally
            {
                if (!isInherited) Log.Debug(StringUtils.DebuStartEndMsg($"... <{dbObject}> ({dico_type})", false));
            }
        }

        /// <summary>
        /// Logs the properties common to every Style, then continues to SymbolStyleDb_DBObject with
        /// isInherited set to true. It is reached from both SymbolStyleDb_LineStyle and
        /// SymbolStyleDb_AssetStyle. An exception from any property getter skips the remaining
        /// lines of this level and of every level below it, because the next call comes last.
        /// </summary>
        private static void SymbolStyleDb_Style(Transaction prjSymbolTr, DBObject dbObject, bool isInherited = false)
        {
            var dico_type = dbObject?.GetType();
            if (!isInherited) Log.Debug(StringUtils.DebuStartEndMsg($"... <{dbObject}> ({dico_type})", true));
            try
            {
                var style = (Style)dbObject;
                if (style != null)
                {
                    Log.Debug(StringUtils.DebuStartEndMsg($"... Name: <{style.Name}>"));
                    Log.Debug(StringUtils.DebuStartEndMsg($"... Description: <{style.Description}>"));
                    Log.Debug(StringUtils.DebuStartEndMsg($"... ClassName: <{style.ClassName}>"));
                    Log.Debug(StringUtils.DebuStartEndMsg($"... Color: <{style.Color}>"));
                    Log.Debug(StringUtils.DebuStartEndMsg($"... LayerId: <{style.LayerId}>"));
                    Log.Debug(StringUtils.DebuStartEndMsg($"... LineWeight: <{style.LineWeight}>"));
                    Log.Debug(StringUtils.DebuStartEndMsg($"... LinetypeId: <{style.LinetypeId}>"));
                    Log.Debug(StringUtils.DebuStartEndMsg($"... LinetypeScale: <{style.LinetypeScale}>"));
                    Log.Debug(StringUtils.DebuStartEndMsg($"... PlotStyleName: <{style.PlotStyleName}>"));
                    Log.Debug(StringUtils.DebuStartEndMsg($"... SymbolName: <{style.SymbolName}>"));
                    Log.Debug(StringUtils.DebuStartEndMsg($"... SymbolPath: <{style.SymbolPath}>"));
                    Log.Debug(StringUtils.DebuStartEndMsg($"... BlockTableRecord: <{style.BlockTableRecord}>"));
                    Log.Debug(StringUtils.DebuStartEndMsg($"... UseDatabaseColor: <{style.UseDatabaseColor}>"));
                    Log.Debug(StringUtils.DebuStartEndMsg($"... UseDatabaseLayer: <{style.UseDatabaseLayer}>"));
                    Log.Debug(StringUtils.DebuStartEndMsg($"... UseDatabaseLinetype: <{style.UseDatabaseLinetype}>"));
                    Log.Debug(
                        StringUtils.DebuStartEndMsg($"... UseDatabaseLinetypeScale: <{style.UseDatabaseLinetypeScale}>")
                    );
                    Log.Debug(
                        StringUtils.DebuStartEndMsg($"... UseDatabasePlotStyle: <{style.UseDatabasePlotStyle}>"));
                    Log.Debug(StringUtils.DebuStartEndMsg($"... UseDatabaseLineWeight: <{style.UseDatabaseLineWeight}>")
                    );
                    Log.Debug(StringUtils.DebuStartEndMsg($"... UseDatabaseLineWeight: <{style.UseDatabaseLineWeight}>")
                    );
                    Log.Debug(StringUtils.DebuStartEndMsg($"... TagType: <{style.TagType}>"));
                    // Passes dbObject rather than the cast style; both refer to the same object.
                    SymbolStyleDb_DBObject(prjSymbolTr, dbObject, true);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, ex);
                // Continue
            }
            finally
            {
                if (!isInherited) Log.Debug(StringUtils.DebuStartEndMsg($"... <{dbObject}> ({dico_type})", false));
            }
        }

        /// <summary>
        /// Logs generic DBObject state: identity, owner, database and file name, plus the open,
        /// modified and transaction flags as they stand under the read-only transaction. It then
        /// continues to SymbolStyleDb_Drawable, which receives the object through its Drawable base
        /// type.
        /// </summary>
        private static void SymbolStyleDb_DBObject(Transaction prjSymbolTr, DBObject dbObject,
            bool isInherited = false)
        {
            var dico_type = dbObject?.GetType();
            if (!isInherited) Log.Debug(StringUtils.DebuStartEndMsg($"... <{dbObject}> ({dico_type})", true));
            try
            {
                if (dbObject != null)
                {
                    Log.Debug(StringUtils.DebuStartEndMsg($"... IsPersistent: <{dbObject.IsPersistent}>"));
                    Log.Debug(StringUtils.DebuStartEndMsg($"... Id: <{dbObject.Id}>"));
                    Log.Debug(StringUtils.DebuStartEndMsg($"... ObjectId: <{dbObject.ObjectId}>"));
                    Log.Debug(StringUtils.DebuStartEndMsg($"... OwnerId: <{dbObject.OwnerId}>"));
                    Log.Debug(StringUtils.DebuStartEndMsg($"... Handle: <{dbObject.Handle}>"));
                    // The null-conditional on Database keeps an object that belongs to no database
                    // from throwing here; its file name then prints empty.
                    Log.Debug(StringUtils.DebuStartEndMsg(
                        $"... Database: <{dbObject.Database}> ({dbObject.Database?.OriginalFileName})"));
                    Log.Debug(StringUtils.DebuStartEndMsg($"... Drawable: <{dbObject.Drawable}>"));
                    Log.Debug(StringUtils.DebuStartEndMsg($"... ExtensionDictionary: <{dbObject.ExtensionDictionary}>")
                    );
                    Log.Debug(StringUtils.DebuStartEndMsg($"... MergeStyle: <{dbObject.MergeStyle}>"));
                    Log.Debug(StringUtils.DebuStartEndMsg($"... XData: <{dbObject.XData}>"));
                    Log.Debug(StringUtils.DebuStartEndMsg($"... IsEraseStatusToggled: <{dbObject.IsEraseStatusToggled}>")
                    );
                    Log.Debug(StringUtils.DebuStartEndMsg($"... IsErased: <{dbObject.IsErased}>"));
                    Log.Debug(StringUtils.DebuStartEndMsg($"... IsReadEnabled: <{dbObject.IsReadEnabled}>"));
                    Log.Debug(StringUtils.DebuStartEndMsg($"... IsWriteEnabled: <{dbObject.IsWriteEnabled}>"));
                    Log.Debug(StringUtils.DebuStartEndMsg($"... IsNotifyEnabled: <{dbObject.IsNotifyEnabled}>"));
                    Log.Debug(StringUtils.DebuStartEndMsg($"... IsModified: <{dbObject.IsModified}>"));
                    Log.Debug(StringUtils.DebuStartEndMsg($"... IsModifiedXData: <{dbObject.IsModifiedXData}>"));
                    Log.Debug(StringUtils.DebuStartEndMsg($"... IsModifiedGraphics: <{dbObject.IsModifiedGraphics}>")
                    );
                    Log.Debug(StringUtils.DebuStartEndMsg($"... IsNewObject: <{dbObject.IsNewObject}>"));
                    Log.Debug(StringUtils.DebuStartEndMsg($"... IsNotifying: <{dbObject.IsNotifying}>"));
                    Log.Debug(StringUtils.DebuStartEndMsg($"... IsUndoing: <{dbObject.IsUndoing}>"));
                    Log.Debug(StringUtils.DebuStartEndMsg($"... IsCancelling: <{dbObject.IsCancelling}>"));
                    Log.Debug(StringUtils.DebuStartEndMsg($"... IsReallyClosing: <{dbObject.IsReallyClosing}>"));
                    Log.Debug(StringUtils.DebuStartEndMsg($"... IsTransactionResident: <{dbObject.IsTransactionResident}>")
                    );
                    Log.Debug(StringUtils.DebuStartEndMsg($"... IsAProxy: <{dbObject.IsAProxy}>"));
                    Log.Debug(StringUtils.DebuStartEndMsg($"... UndoFiler: <{dbObject.UndoFiler}>"));
                    Log.Debug(StringUtils.DebuStartEndMsg($"... IsObjectIdsInFlux: <{dbObject.IsObjectIdsInFlux}>"));
                    Log.Debug(
                        StringUtils.DebuStartEndMsg($"... HasSaveVersionOverride: <{dbObject.HasSaveVersionOverride}>")
                    );
                    Log.Debug(StringUtils.DebuStartEndMsg($"... ObjectBirthVersion: <{dbObject.ObjectBirthVersion}>"));
                    Log.Debug(StringUtils.DebuStartEndMsg($"... ClassID: <{dbObject.ClassID}>"));
                    Log.Debug(StringUtils.DebuStartEndMsg($"... AcadObject: <{dbObject.AcadObject}>"));
                    Log.Debug(StringUtils.DebuStartEndMsg($"... HasFields: <{dbObject.HasFields}>"));
                    Log.Debug(StringUtils.DebuStartEndMsg($"... Annotative: <{dbObject.Annotative}>"));
                    Log.Debug(StringUtils.DebuStartEndMsg($"... PaperOrientation: <{dbObject.PaperOrientation}>"));
                    SymbolStyleDb_Drawable(prjSymbolTr, dbObject, true);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, ex);
                // Continue
            }
            finally
            {
                if (!isInherited) Log.Debug(StringUtils.DebuStartEndMsg($"... <{dbObject}> ({dico_type})", false));
            }
        }

        /// <summary>
        /// Last level of the chain, covering the Drawable base of DBObject: it logs id, drawable
        /// type, bounds and draw stream. Unlike the other levels it has no subtype cast, so it
        /// accepts any Drawable; a null drawable logs no property lines.
        /// </summary>
        private static void SymbolStyleDb_Drawable(Transaction prjSymbolTr, Drawable drawable,
            bool isInherited = false)
        {
            var dico_type = drawable?.GetType();
            if (!isInherited) Log.Debug(StringUtils.DebuStartEndMsg($"... <{drawable}> ({dico_type})", true));
            try
            {
                if (drawable != null)
                {
                    Log.Debug(StringUtils.DebuStartEndMsg($"... IsPersistent: <{drawable.IsPersistent}>"));
                    Log.Debug(StringUtils.DebuStartEndMsg($"... Id: <{drawable.Id}>"));
                    Log.Debug(StringUtils.DebuStartEndMsg($"... DrawableType: <{drawable.DrawableType}>"));
                    Log.Debug(StringUtils.DebuStartEndMsg($"... Bounds: <{drawable.Bounds}>"));
                    Log.Debug(StringUtils.DebuStartEndMsg($"... DrawStream: <{drawable.DrawStream}>"));
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, ex);
                // Continue
            }
            finally
            {
                if (!isInherited)
                    Log.Debug(StringUtils.DebuStartEndMsg($"... <{drawable}> ({dico_type})", false));
            }
        }

        /// <summary>
        /// Logs AssetStyle insertion and auto-nozzle properties, then continues to
        /// SymbolStyleDb_Style with isInherited set to true. One AssetStyle therefore produces a
        /// single start and end block holding AssetStyle, Style, DBObject and Drawable properties,
        /// in that order.
        /// </summary>
        private static void SymbolStyleDb_AssetStyle(Transaction prjSymbolTr, DBObject dbObject,
            bool isInherited = false)
        {
            var dico_type = dbObject?.GetType();
            if (!isInherited) Log.Debug(StringUtils.DebuStartEndMsg($"... <{dbObject}> ({dico_type})", true));
            try
            {
                var assetStyle = (AssetStyle)dbObject;
                if (assetStyle != null)
                {
                    Log.Debug(StringUtils.DebuStartEndMsg($"... JoinType: <{assetStyle.JoinType}>"));
                    Log.Debug(StringUtils.DebuStartEndMsg($"... ScaleMode: <{assetStyle.ScaleMode}>"));
                    Log.Debug(StringUtils.DebuStartEndMsg($"... RotateOnInsert: <{assetStyle.RotateOnInsert}>"));
                    Log.Debug(StringUtils.DebuStartEndMsg($"... ScaleOnInsert: <{assetStyle.ScaleOnInsert}>"));
                    Log.Debug(StringUtils.DebuStartEndMsg($"... MirrorOnInsert: <{assetStyle.MirrorOnInsert}>"));
                    Log.Debug(StringUtils.DebuStartEndMsg($"... ScaleFactor: <{assetStyle.ScaleFactor}>"));
                    Log.Debug(StringUtils.DebuStartEndMsg($"... AutoNozzle: <{assetStyle.AutoNozzle}>"));
                    Log.Debug(StringUtils.DebuStartEndMsg($"... AutoNozzleStyleId: <{assetStyle.AutoNozzleStyleId}>"));
                    SymbolStyleDb_Style(prjSymbolTr, dbObject, true);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, ex);
                // Continue
            }
            finally
            {
                if (!isInherited) Log.Debug(StringUtils.DebuStartEndMsg($"... <{dbObject}> ({dico_type})", false));
            }
        }
    }
}
