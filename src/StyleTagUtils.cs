/*
 * Reads, copies, synchronizes and erases AutoCAD Plant P&ID style and tag-format objects. These
 * objects are stored in the PNP_STYLES, PNP_ANNOTATIONSTYLES and PNP_TAGFORMAT sub-dictionaries of
 * the "Autodesk_PNP" entry in a drawing's named objects dictionary. Most lookups walk that chain
 * inside a short transaction of their own. The copy methods clone a source object into the target
 * dictionary with WblockCloneObjects, restore its name, then call the matching sync method. That
 * method copies property values and remaps referenced linetype, layer, flow arrow, multiline and
 * auto-nozzle objects to same-named target objects, or clones them. Class-based name queries can
 * add the names found on base tables in a PnPDatabase, climbing until a principal base is reached.
 * Most methods log failures and return null, an empty value, false or ObjectId.Null, while the
 * sync and copy entry points log and rethrow.
 */
using System;
using System.Collections.Specialized;
using System.Collections.Generic;
using StyleType = FenroNor.BelvoVia.StyleType;

namespace FenroNor.AcPlant
{
    using System.Diagnostics;

    using Autodesk.AutoCAD.DatabaseServices;
    using Autodesk.AutoCAD.GraphicsInterface;
    using Autodesk.AutoCAD.Runtime;
    using Autodesk.ProcessPower.DataObjects;
    using Autodesk.ProcessPower.PnIDObjects;
    using Autodesk.ProcessPower.Styles;
    using Autodesk.ProcessPower.TagFormats;

    using log4net;

    using FenroNor.AcPlant.Database;
    using Autodesk.ProcessPower.PnPCommonDbx;

    using AcadDatabase = Autodesk.AutoCAD.DatabaseServices.Database;

    /// <summary>
    /// The style tag utilities.
    /// </summary>
    public static class StyleTagUtils
    {
        /// <summary>
        /// Gets the log.
        /// </summary>
        private static ILog Log
        {
            // The logger is fetched from PlantToolLogger on every access instead of being held in
            // a field, so each Log call below makes its own lookup.
            get
            {
                return PlantToolLogger.LogHelper.Log();
            }
        }

        /// <summary>
        /// Trace symbols.
        /// </summary>
        /// <param name="db">
        /// The db.
        /// </param>
        public static void TraceSymbols(AcadDatabase db)
        {
            // Writes the name, class, symbol name, symbol path and block name of each Style in the
            // symbol-style dictionary to the debug log. The dictionary lookups before the loop sit
            // outside any try, so when Autodesk_PNP or PNP_STYLES is absent the exception from
            // GetAt reaches the caller.
            using (var tr = db.TransactionManager.StartTransaction())
            {
                DBDictionary namedObjectDict = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
                DBDictionary autoDesk_PNPDict = (DBDictionary)tr.GetObject(namedObjectDict.GetAt("Autodesk_PNP"), OpenMode.ForRead);
                string dictionaryName = GetDictionaryName(StyleType.Symbol);

                // Entries whose object is not a Style give null from the as-cast below and are
                // passed over without any log line.
                foreach (DBDictionaryEntry entry in (DBDictionary)tr.GetObject(autoDesk_PNPDict.GetAt(dictionaryName), OpenMode.ForRead))
                {
                    Style style = tr.GetObject(entry.Value, OpenMode.ForRead, false) as Autodesk.ProcessPower.Styles.Style;

                    if (style != null)
                    {
                        // The try sits inside the loop, so an error while reading one style is
                        // logged and the loop moves on to the next entry.
                        try
                        {
                            Log.Debug("Symbol:" + style.Name);
                            Log.Debug(" Classname:" + style.ClassName);
                            Log.Debug(" SymbolName:" + style.SymbolName);
                            Log.Debug(" SymbolPath:" + style.SymbolPath);

                            // The as-cast gives null when the referenced object is not a
                            // BlockTableRecord, which is reported as "BTR: NULL" rather than as an
                            // error.
                            BlockTableRecord btr = tr.GetObject(style.BlockTableRecord, OpenMode.ForRead, false) as BlockTableRecord;

                            if (btr != null)
                            {
                                Log.Debug(" BTR:" + btr.Name);
                            }
                            else
                            {
                                Log.Debug(" BTR: NULL");
                            }
                        }
                        catch (System.Exception ex)
                        {
                            Log.Error(ex);
                        }
                    }
                }

                // Nothing was modified; committing just ends the read-only transaction normally.
                tr.Commit();
            }
        }

        /// <summary>
        /// The get PID styles dictionary.
        /// </summary>
        /// <param name="db">
        /// The db.
        /// </param>
        /// <param name="tr">
        /// The tr.
        /// </param>
        /// <returns>
        /// The Autodesk.AutoCAD.DatabaseServices.DBDictionary. 
        /// </returns>
        public static DBDictionary GetPIDStylesDictionary(AcadDatabase db, Transaction tr)
        {
            // Works inside the caller's transaction, so the returned dictionary stays open only as
            // long as tr does. Unlike the other lookups here it checks Contains at both levels, so
            // a drawing without Autodesk_PNP or PNP_STYLES yields null instead of an exception.
            try
            {
                DBDictionary namedObjectDict = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
                if (namedObjectDict.Contains("Autodesk_PNP"))
                {
                    DBDictionary autoDesk_PNPDict = (DBDictionary)tr.GetObject(namedObjectDict.GetAt("Autodesk_PNP"), OpenMode.ForRead);
                    if (autoDesk_PNPDict.Contains("PNP_STYLES"))
                    {
                        return (DBDictionary)tr.GetObject(autoDesk_PNPDict.GetAt("PNP_STYLES"), OpenMode.ForRead);
                    }
                }
            }
            catch (System.Exception ex)
            {
                Log.Error("[GetPIDStylesDictionary] - caught away ex", ex);
            }

            // Reached when either key is missing or a lookup threw. The symbol getters further
            // down call Contains on this result inside their own try, so a null here ends in their
            // catch and they return null.
            return null;
        }

        /// <summary>
        /// The get class symbol names.
        /// </summary>
        /// <param name="pnpDb">
        /// The pnp db.
        /// </param>
        /// <param name="db">
        /// The db.
        /// </param>
        /// <param name="className">
        /// The class name.
        /// </param>
        /// <param name="includeInherited">
        /// The include inherited.
        /// </param>
        /// <returns>
        /// The System.Collections.Specialized.StringCollection. 
        /// </returns>
        public static StringCollection GetClassSymbolNames(PnPDatabase pnpDb, AcadDatabase db, string className, bool includeInherited)
        {
            // Without inheritance, only styles whose ClassName equals className exactly are
            // returned, and pnpDb is not consulted at all.
            if (!includeInherited)
            {
                // if not including inherited, just ge the stray ones from this class
                return GetClassStyleNames(db, className, StyleType.Symbol);
            }

            StringCollection names = GetClassStyleNames(db, className, StyleType.Symbol);
            // When className is not a table in pnpDb, the result is just the class's own symbol
            // style names.
            if (pnpDb.Tables.Contains(className))
            {
                PnPTable table = pnpDb.Tables[className];

                // Climbs the base-table chain, adding each ancestor's symbol style names, and
                // stops before a table whose IsPrincipalBase is true. Example: for tables C → B →
                // A where A is the principal base, the loop moves to B and adds B's names, then
                // sees that A is the principal base and stops. The result is C's names followed by
                // B's, and A's are never included.
                while (table.BaseTable != null && !table.BaseTable.IsPrincipalBase)
                {
                    table = table.BaseTable;

                    StringCollection inheritedStyleNames = GetClassStyleNames(db, table.Name, StyleType.Symbol);
                    foreach (string name in inheritedStyleNames)
                    {
                        // StringCollection keeps insertion order, so the class's own names come
                        // first, then each ancestor's names in the order the chain was climbed.
                        names.Add(name); 
                    }
                }
            }

            return names;
        }

        /// <summary>
        /// The get class annotation names.
        /// </summary>
        /// <param name="pnpDb">
        /// The pnp db.
        /// </param>
        /// <param name="db">
        /// The db.
        /// </param>
        /// <param name="className">
        /// The class name.
        /// </param>
        /// <param name="includeInherited">
        /// The include inherited.
        /// </param>
        /// <returns>
        /// The System.Collections.Specialized.StringCollection. 
        /// </returns>
        public static StringCollection GetClassAnnotationNames(PnPDatabase pnpDb, AcadDatabase db, string className, bool includeInherited)
        {
            // Same walk as GetClassSymbolNames, but it collects AnnotationStyle entries from the
            // annotation-style dictionary instead of symbol styles.
            if (!includeInherited)
            {
                // if not including inherited, just ge the stray ones from this class
                return GetClassStyleNames(db, className, StyleType.Annotation);
            }

            StringCollection names = GetClassStyleNames(db, className, StyleType.Annotation);
            // An unknown className leaves only the class's own annotation style names in the
            // result.
            if (pnpDb.Tables.Contains(className))
            {
                PnPTable table = pnpDb.Tables[className];

                // Ancestors up to, but not including, the principal base table contribute their
                // annotation style names, in climbing order.
                while (table.BaseTable != null && !table.BaseTable.IsPrincipalBase)
                {
                    table = table.BaseTable;

                    StringCollection inheritedStyleNames = GetClassStyleNames(db, table.Name, StyleType.Annotation);
                    foreach (string name in inheritedStyleNames)
                    {
                        names.Add(name); 
                    }
                }
            }

            return names;
        }

        /// <summary>
        /// The get class tag names.
        /// </summary>
        /// <param name="pnpDb">
        /// The pnp db.
        /// </param>
        /// <param name="db">
        /// The db.
        /// </param>
        /// <param name="className">
        /// The class name.
        /// </param>
        /// <param name="includeInherited">
        /// The include inherited.
        /// </param>
        /// <returns>
        /// The System.Collections.Specialized.StringCollection. 
        /// </returns>
        public static StringCollection GetClassTagNames(PnPDatabase pnpDb, AcadDatabase db, string className, bool includeInherited)
        {
            // Tag formats follow the same inheritance rule as styles: the class's own formats
            // first, then those of each base table below the principal base.
            if (!includeInherited)
            {
                // if not including inherited, just get the stray ones from this class
                return GetClassTagNames(db, className);
            }

            StringCollection names = GetClassTagNames(db, className);
            if (pnpDb.Tables.Contains(className))
            {
                PnPTable table = pnpDb.Tables[className];
                // Each step up the chain re-scans the whole PNP_TAGFORMAT dictionary through the
                // private overload, so a chain of n base levels reads the dictionary n + 1 times.
                while (table.BaseTable != null && !table.BaseTable.IsPrincipalBase)
                {
                    table = table.BaseTable;

                    StringCollection inheritedTagNames = GetClassTagNames(db, table.Name);
                    foreach (string name in inheritedTagNames)
                    {
                        names.Add(name); 
                    }
                }
            }

            return names;
        }

        /// <summary>
        /// The get class tag names.
        /// </summary>
        /// <param name="db">
        /// The db.
        /// </param>
        /// <param name="className">
        /// The class name.
        /// </param>
        /// <returns>
        /// The System.Collections.Specialized.StringCollection. 
        /// </returns>
        private static StringCollection GetClassTagNames(AcadDatabase db, string className)
        {
            // Scans PNP_TAGFORMAT and keeps the Name of each TagFormat whose ClassName equals
            // className, using C#'s case-sensitive ordinal string comparison. Any exception is
            // logged and the names found before it are still returned, so a drawing without the
            // dictionaries yields an empty collection.
            StringCollection names = new StringCollection();
            try
            {
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    DBDictionary namedObjectDict = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
                    DBDictionary autoDesk_PNPDict = (DBDictionary)tr.GetObject(namedObjectDict.GetAt("Autodesk_PNP"), OpenMode.ForRead);
                    DBDictionary tagFormatDict = (DBDictionary)tr.GetObject(autoDesk_PNPDict.GetAt("PNP_TAGFORMAT"), OpenMode.ForRead);

                    foreach (DBDictionaryEntry entry in tagFormatDict)
                    {
                        // The object is opened again by the entry's key rather than through
                        // entry.Value. Entries that are not TagFormat objects give null and are
                        // skipped.
                        TagFormat tagFormat = tr.GetObject(tagFormatDict.GetAt(entry.Key), OpenMode.ForRead, false) as TagFormat;
                        if (tagFormat != null && className == tagFormat.ClassName)
                        {
                            names.Add(tagFormat.Name);
                        }
                    }

                    tr.Commit();
                }
            }
            catch (System.Exception ex)
            {
                Log.Error("[GetClassTagNames] - exception", ex);
            }

            return names;
        }

        /// <summary>
        /// The sync style.
        /// </summary>
        /// <param name="styleName">
        /// The style name.
        /// </param>
        /// <param name="type">
        /// The  type.
        /// </param>
        /// <param name="srcDb">
        /// The source db.
        /// </param>
        /// <param name="tgtDb">
        /// The target db.
        /// </param>
        /// <param name="overwriteAttributes">
        /// The overwrite attributes.
        /// </param>
        /// <param name="overwriteBlock">
        /// The overwrite block.
        /// </param>
        public static void SyncStyle(
            string styleName, StyleType type, AcadDatabase srcDb, AcadDatabase tgtDb, bool overwriteAttributes, bool overwriteBlock)
        {
            // Copies a source style's block and/or attributes onto the style of the same name that
            // already exists in tgtDb; it does not add a style entry. Every exception, including
            // the ArgumentException raised for an unknown source name, is logged by the catch
            // below and rethrown.
            try
            {
                using var srcTr = srcDb.TransactionManager.StartTransaction(); // the source objects read below stay open until it ends
                // GetStyleDBObject returns null both when the name is absent from the source
                // dictionary for this type and when the lookup failed. Both cases become the
                // ArgumentException below.
                Style srcStyle = GetStyleDBObject(srcDb, type, styleName);

                if (srcStyle == null)
                {
                    throw new ArgumentException("Invalid style name", "styleName");
                }

                using (var tr = tgtDb.TransactionManager.StartTransaction())
                {
                    DBDictionary namedObjectDict = (DBDictionary)tr.GetObject(tgtDb.NamedObjectsDictionaryId, OpenMode.ForRead);
                    DBDictionary autoDesk_PNPDict = (DBDictionary)tr.GetObject(namedObjectDict.GetAt("Autodesk_PNP"), OpenMode.ForRead);
                    // GetDictionaryName maps Symbol to PNP_STYLES and Annotation to
                    // PNP_ANNOTATIONSTYLES, so the target lookup uses the same dictionary as the
                    // source lookup did.
                    string dictionaryName = GetDictionaryName(type);
                    DBDictionary stylesDict = (DBDictionary)tr.GetObject(autoDesk_PNPDict.GetAt(dictionaryName), OpenMode.ForRead);

                    // No Contains check is made here, so a style name missing from the target
                    // dictionary makes GetAt throw, which the outer catch logs and rethrows.
                    Style tgtStyle = tr.GetObject(stylesDict.GetAt(styleName), OpenMode.ForRead, false) as Style;

                    // Only a Style whose Name equals the requested key is updated; otherwise the
                    // transaction is committed with no changes.
                    if (tgtStyle != null && styleName == tgtStyle.Name)
                    {
                        // overwrite the block if requested and present
                        if (overwriteBlock)
                        {
                            // The block is copied only when the source style names a symbol and
                            // references a block table record. Otherwise the target's block is
                            // left as it is, even when overwriteBlock is true.
                            if (!string.IsNullOrEmpty(srcStyle.SymbolName) && srcStyle.BlockTableRecord != ObjectId.Null)
                            {
                                Autodesk.ProcessPower.PnIDObjects.ProjectSymbolStyleUtils.CopyBlock(
                                    srcStyle.SymbolName, srcDb, tgtDb);
                            }
                        }

                        // The branch is chosen from the source style's runtime type, and the
                        // target is cast to that same type. A target of a different style class
                        // raises InvalidCastException, which is logged and rethrown.
                        if (overwriteAttributes)
                        {
                            if (srcStyle is AssetStyle)
                            {
                                AssetStyle srcAssetStyle = (AssetStyle)srcStyle;
                                AssetStyle tgtAssetStyle = (AssetStyle)tgtStyle;
                                // The target was opened for read above. UpgradeOpen makes it
                                // writable for the property copies, and DowngradeOpen returns it
                                // to read afterwards.
                                tgtAssetStyle.UpgradeOpen();

                                SyncAssetStyle(srcAssetStyle, tgtAssetStyle);
                                tgtAssetStyle.DowngradeOpen();
                            }
                            else if (srcStyle is LineStyle)
                            {
                                LineStyle srcLineStyle = (LineStyle)srcStyle;
                                LineStyle tgtLineStyle = (LineStyle)tgtStyle;
                                tgtLineStyle.UpgradeOpen();

                                SyncLineStyle(srcLineStyle, tgtLineStyle);
                                tgtLineStyle.DowngradeOpen();
                            }
                            else if (srcStyle is AnnotationStyle)
                            {
                                // Annotation styles go through SyncAnnotationStyle, which copies
                                // the shared Style properties before the annotation-only ones.
                                AnnotationStyle srcAnnoStyle = (AnnotationStyle)srcStyle;
                                AnnotationStyle tgtAnnoStyle = (AnnotationStyle)tgtStyle;
                                tgtAnnoStyle.UpgradeOpen();

                                SyncAnnotationStyle(srcAnnoStyle, tgtAnnoStyle);
                                tgtAnnoStyle.DowngradeOpen();
                            }
                        }
                    }

                    // Committing keeps the property changes made to the target style while it was
                    // open for write.
                    tr.Commit();
                }
            }
            catch (System.Exception ex)
            {
                Log.Error("[SyncSymbol] - exception", ex);
                throw;
            }
        }

        /// <summary>
        /// Copies a tag format's class name, description, flag value and format string onto the
        /// same-named tag format already in tgtDb. A missing target tag is only logged, whereas an
        /// unknown source tag raises an ArgumentException that the catch logs and rethrows.
        /// </summary>
        public static void SyncTag(string tagName, AcadDatabase srcDb, AcadDatabase tgtDb)
        {
            try
            {
                using var srcTr = srcDb.TransactionManager.StartTransaction(); // the source objects read below stay open until it ends
                // GetTagFormat matches on TagFormat.Name across all entries, so the source tag is
                // found by its stored name rather than its dictionary key.
                TagFormat srcTagFormat = GetTagFormat(srcDb, tagName);

                if (srcTagFormat == null)
                {
                    throw new ArgumentException("Invalid tag name", "tagName");
                }

                using (var tr = tgtDb.TransactionManager.StartTransaction())
                {
                    DBDictionary namedObjectDict = (DBDictionary)tr.GetObject(tgtDb.NamedObjectsDictionaryId, OpenMode.ForRead);
                    DBDictionary autoDesk_PNPDict = (DBDictionary)tr.GetObject(namedObjectDict.GetAt("Autodesk_PNP"), OpenMode.ForRead);
                    DBDictionary tagFormatDict = (DBDictionary)tr.GetObject(autoDesk_PNPDict.GetAt("PNP_TAGFORMAT"), OpenMode.ForRead);
                    // Contains is checked first, so a tag name absent from the target gives null
                    // and goes to the error log rather than throwing.
                    TagFormat tgtTagFormat = tagFormatDict.Contains(tagName) ? tr.GetObject(tagFormatDict.GetAt(tagName), OpenMode.ForRead, false) as TagFormat : null;

                    if (tgtTagFormat != null)
                    {
                        // The target is opened for read, so it is upgraded just for the four
                        // property writes and downgraded again before commit.
                        tgtTagFormat.UpgradeOpen();
                        SyncTagFormat(srcTagFormat, tgtTagFormat);
                        tgtTagFormat.DowngradeOpen();
                    }
                    else
                    {
                        // Unlike SyncStyle, a missing target here does not throw; the transaction
                        // is still committed and the method returns normally.
                        Log.Error("[SyncTag] - Tag was not found: " + tagName);
                    }

                    tr.Commit();
                }
            }
            catch (System.Exception ex)
            {
                Log.Error("[SyncTag] - exception", ex);
                throw;
            }
        }

        /// <summary>
        /// The copy style.
        /// </summary>
        /// <param name="styleName">
        /// The style name.
        /// </param>
        /// <param name="type">
        /// The  type.
        /// </param>
        /// <param name="srcDb">
        /// The source db.
        /// </param>
        /// <param name="tgtDb">
        /// The target db.
        /// </param>
        public static void CopyStyle(string styleName, StyleType type, AcadDatabase srcDb, AcadDatabase tgtDb)
        {
            // Creates the style in tgtDb by cloning the source style object, then runs SyncStyle
            // so that attributes and the referenced layer, linetype and style ids are remapped.
            // Any failure is logged and rethrown.
            try
            {
                using var srcTr = srcDb.TransactionManager.StartTransaction(); // the source objects read below stay open until it ends
                // The style is looked up by dictionary key. A null result, from a missing key or a
                // failed lookup, becomes the ArgumentException below.
                Style srcStyle = GetStyleDBObject(srcDb, type, styleName);
                if (srcStyle == null)
                {
                    throw new ArgumentException("Invalid style name: " + styleName, "styleName");
                }

                using (var tr = tgtDb.TransactionManager.StartTransaction())
                {
                    // Make sure the block is present in the tgt data base, we need it if the style is to reference it.
                    if (!string.IsNullOrEmpty(srcStyle.SymbolName) && srcStyle.BlockTableRecord != ObjectId.Null)
                    {
                        Autodesk.ProcessPower.PnIDObjects.ProjectSymbolStyleUtils.CopyBlock(srcStyle.SymbolName, srcDb, tgtDb);
                    }

                    // CloneDBObject returns ObjectId.Null when WblockCloneObjects or the mapping
                    // lookup throws; that case is turned into an exception here.
                    ObjectId clonedStyleId = CloneDBObject(srcStyle.ObjectId, GetDictionaryId(tgtDb, type));
                    if (clonedStyleId == ObjectId.Null)
                    {
                        throw new System.Exception("Failed to copy style to target database");
                    }

                    // The clone is opened for write in the target transaction so its symbol path
                    // and name can be set before commit. A clone that is not a Style is committed
                    // unchanged.
                    Style tgtStyle = tr.GetObject(clonedStyleId, OpenMode.ForWrite) as Style;
                    if (tgtStyle != null)
                    {
                        // set the new block with a new file path
                        if (!string.IsNullOrEmpty(srcStyle.SymbolName))
                        {
                            // Only styles with a symbol name get their SymbolPath pointed at the
                            // target drawing's Filename.
                            tgtStyle.SymbolPath = tgtDb.Filename;
                        }

                        // give the cloned style the source style name
                        tgtStyle.Name = srcStyle.Name;
                    }

                    // The clone must be committed before the SyncStyle call that follows, because
                    // SyncStyle finds the target style by name in a fresh transaction. It is
                    // called with overwriteAttributes true and overwriteBlock false, since the
                    // block was already copied above.
                    tr.Commit();
                }

                // sync the rest of the style attributes
                SyncStyle(styleName, type, srcDb, tgtDb, true, false);
            }
            catch (System.Exception ex)
            {
                Log.Error("[CopyStyle] - exception", ex);
                throw;
            }
        }

        /// <summary>
        /// copies the tag format from the source to the  db
        /// </summary>
        /// <param name="tagName">The tag name.</param>
        /// <param name="srcDb">The source db.</param>
        /// <param name="tgtDb">The target db.</param>
        public static void CopyTag(string tagName, AcadDatabase srcDb, AcadDatabase tgtDb)
        {
            // Adds a tag format from srcDb to tgtDb by cloning it into PNP_TAGFORMAT and restoring
            // its name. It then calls SyncTag to copy the class name, description, flag value and
            // format string.
            try
            {

                using var srcTr = srcDb.TransactionManager.StartTransaction(); // the source objects read below stay open until it ends
                TagFormat tagFormat = GetTagFormat(srcDb, tagName);

                if (tagFormat == null)
                {
                    throw new ArgumentException("Invalid tag name: " + tagName, "tagName");
                }

                // clone the tag format to the target data base, then sync it
                using (Transaction tr = tgtDb.TransactionManager.StartTransaction())
                {
                    // An ObjectId.Null result means the clone step threw and was logged inside
                    // CloneDBObject. It is reported here as an ArgumentException, which the outer
                    // catch logs and rethrows.
                    ObjectId clonedTagId = CloneDBObject(tagFormat.ObjectId, GetTagsDictionaryId(tgtDb));
                    if (clonedTagId == ObjectId.Null)
                    {
                        throw new ArgumentException("Failed to copy tag to tgt database");
                    }

                    // The cloned object is opened for write only to set its Name to the source's;
                    // a clone that is not a TagFormat is committed unchanged.
                    TagFormat tgtTagFormat = tr.GetObject(clonedTagId, OpenMode.ForWrite) as TagFormat;
                    if (tgtTagFormat != null)
                    {
                        tgtTagFormat.Name = tagFormat.Name;
                    }

                    // Committed before SyncTag, which looks the tag up by name in its own
                    // transaction on tgtDb.
                    tr.Commit();
                }

                // sync the rest of the tag attributes
                SyncTag(tagName, srcDb, tgtDb);
            }
            catch (System.Exception ex)
            {
                Log.Error("[CopyTag] - exception", ex);
                throw;
            }
        }

        /// <summary>
        /// gets the Tag format for the tagname in the db
        /// </summary>
        /// <param name="db">The dataabase to get the tag from</param>
        /// <param name="tagName">The tag name</param>
        /// <returns>The tagformat</returns>
        public static TagFormat GetTagFormat(AcadDatabase db, string tagName)
        {
            // Finds a tag by scanning every entry and comparing TagFormat.Name rather than the
            // dictionary key, so a tag stored under a different key is still found.
            try
            {
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    DBDictionary namedObjectDict = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
                    DBDictionary autoDesk_PNPDict = (DBDictionary)tr.GetObject(namedObjectDict.GetAt("Autodesk_PNP"), OpenMode.ForRead);
                    DBDictionary tagFormatDict = (DBDictionary)tr.GetObject(autoDesk_PNPDict.GetAt("PNP_TAGFORMAT"), OpenMode.ForRead);

                    // Entries that are not TagFormat objects are skipped by the as-cast.
                    foreach (DBDictionaryEntry entry in tagFormatDict)
                    {
                        TagFormat tagFormat = tr.GetObject(tagFormatDict.GetAt(entry.Key), OpenMode.ForRead, false) as TagFormat;
                        if (tagFormat != null && tagFormat.Name == tagName)
                        {
                            //// Return the first tag with that name.
                            tr.Commit(); // committed, it hands the tag format to the caller's transaction
                            return tagFormat;
                        }
                    }

                    tr.Commit();
                }
            }
            catch (System.Exception ex)
            {
                Log.Error("[GetTagDBObject] - exception", ex);
            }

            // Null when no tag has the name, when Autodesk_PNP or PNP_TAGFORMAT is missing, or
            // when any lookup threw; only the last two cases are logged.
            return null;
        }

        /// <summary>
        /// Collects every TagFormat in PNP_TAGFORMAT. On any exception the error is logged and the
        /// objects gathered so far are returned, so a drawing without the dictionaries gives an
        /// empty list.
        /// </summary>
        public static List<TagFormat> GetTagFormats(AcadDatabase db)
        {
            List<TagFormat> tags = new List<TagFormat>();

            try
            {
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    DBDictionary namedObjectDict = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
                    DBDictionary autoDesk_PNPDict = (DBDictionary)tr.GetObject(namedObjectDict.GetAt("Autodesk_PNP"), OpenMode.ForRead);
                    DBDictionary tagFormatDict = (DBDictionary)tr.GetObject(autoDesk_PNPDict.GetAt("PNP_TAGFORMAT"), OpenMode.ForRead);

                    foreach (DBDictionaryEntry entry in tagFormatDict)
                    {
                        TagFormat tagFormat = tr.GetObject(tagFormatDict.GetAt(entry.Key), OpenMode.ForRead, false) as TagFormat;
                        if (tagFormat != null)
                        {
                            tags.Add(tagFormat);
                        }
                    }

                    tr.Commit();
                }
            }
            catch (System.Exception ex)
            {
                Log.Error("[GetTagFormats] - exception", ex);
            }

            return tags;
        }

        /// <summary>
        /// Looks up a style by dictionary key in the dictionary that GetDictionaryName picks for
        /// type. Contains is checked, so a missing name gives null without logging, while missing
        /// parent dictionaries throw inside the try, are logged, and also give null.
        /// </summary>
        public static Style GetStyleDBObject(AcadDatabase db, StyleType type, string name)
        {
            try
            {
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    DBDictionary namedObjectDict = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
                    DBDictionary autoDesk_PNPDict = (DBDictionary)tr.GetObject(namedObjectDict.GetAt("Autodesk_PNP"), OpenMode.ForRead);
                    string dictionaryName = GetDictionaryName(type);
                    DBDictionary stylesDict = (DBDictionary)tr.GetObject(autoDesk_PNPDict.GetAt(dictionaryName), OpenMode.ForRead);
                    if (stylesDict.Contains(name))
                    {
                        Style style = tr.GetObject(stylesDict.GetAt(name), OpenMode.ForRead, false) as Style;
                        if (style != null)
                        {
                            tr.Commit(); // committed, it hands the style to the caller's transaction
                            return style;
                        }
                    }

                    tr.Commit();
                }
            }
            catch (System.Exception ex)
            {
                Log.Error("[GetStyleDBObject] - exception", ex);
            }

            return null;
        }

        /// <summary>
        /// Opens any object by id in a short transaction on db and returns it after commit. The
        /// sync helpers call it while a transaction on the same database is already open. A failed
        /// open is logged and gives null.
        /// </summary>
        public static DBObject GetDBObject(AcadDatabase db, ObjectId objId)
        {
            try
            {
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    DBObject dbObject = tr.GetObject(objId, OpenMode.ForRead, false);
                    tr.Commit();

                    return dbObject;
                }
            }
            catch (System.Exception ex)
            {
                Log.Error("[GetDBObject] - exception", ex);
            }

            return null;
        }

        /// <summary>
        /// Erases the entry with this key from PNP_ANNOTATIONSTYLES; EraseDictionaryEntry decides
        /// the true/false result.
        /// </summary>
        public static bool RemoveAnnotation(AcadDatabase db, string annotationName)
        {
            return EraseDictionaryEntry(db, annotationName, "PNP_ANNOTATIONSTYLES");
        }

        public static bool RemoveSymbol(AcadDatabase db, string symbolName)
        {
            // Symbol styles share PNP_STYLES with the other styles that GetDictionaryName maps
            // from Symbol.
            return EraseDictionaryEntry(db, symbolName, "PNP_STYLES");
        }

        public static bool RemoveTag(AcadDatabase db, string tagName)
        {
            return EraseDictionaryEntry(db, tagName, "PNP_TAGFORMAT");
        }

        /// <summary>
        /// Only Symbol and Annotation map to a dictionary; any other style type returns false
        /// without touching the database.
        /// </summary>
        public static bool RemoveStyle(AcadDatabase db, string styleName, StyleType styleType)
        {
            if (styleType == StyleType.Symbol)
            {
                return RemoveSymbol(db, styleName);
            }
            else if (styleType == StyleType.Annotation)
            {
                return RemoveAnnotation(db, styleName);
            }

            return false;
        }

        /// <summary>
        /// gets the symbol name of the style from the db
        /// </summary>
        /// <param name="db">
        /// The DataBase
        /// </param>
        /// <param name="symbol">
        /// symbol name
        /// </param>
        public static string GetStyleSymbolName(AcadDatabase db, string symbol, StyleType styleType)
        {
            // Returns the SymbolName of the style stored under the key symbol in the dictionary
            // for styleType, or an empty string when the key is absent or the object is not a
            // Style. There is no try here, so a drawing missing Autodesk_PNP or the styles
            // dictionary throws to the caller.
            using (var tr = db.TransactionManager.StartTransaction())
            {
                DBDictionary namedObjectDict = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
                DBDictionary autoDesk_PNPDict = (DBDictionary)tr.GetObject(namedObjectDict.GetAt("Autodesk_PNP"), OpenMode.ForRead);
                string dictionaryName = GetDictionaryName(styleType);
                DBDictionary stylesDict = (DBDictionary)tr.GetObject(autoDesk_PNPDict.GetAt(dictionaryName), OpenMode.ForRead);
                Style style = stylesDict.Contains(symbol) ? tr.GetObject(stylesDict.GetAt(symbol), OpenMode.ForRead, false) as Style : null;
                if (style != null)
                {
                    // Returning from inside the using disposes the transaction without Commit,
                    // which aborts it; only reads happened, so nothing is lost.
                    return style.SymbolName;
                }

                tr.Commit();
            }

            return string.Empty;
        }

        /// <summary>
        /// gets the name of the style from the db
        /// </summary>
        /// <param name="db">
        /// The DataBase
        /// </param>
        /// <param name="symbol">
        /// symbol name
        /// </param>
        /// <param name="styleType">
        /// Type of style to query
        /// </param>
        /// <returns></returns>
        public static string GetStyleName(AcadDatabase db, string symbol, StyleType styleType)
        {
            // Same lookup as GetStyleSymbolName, but it returns the style's Name property, which
            // is what the object itself stores, not the key it was looked up by.
            using (var tr = db.TransactionManager.StartTransaction())
            {
                DBDictionary namedObjectDict = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
                DBDictionary autoDesk_PNPDict = (DBDictionary)tr.GetObject(namedObjectDict.GetAt("Autodesk_PNP"), OpenMode.ForRead);
                string dictionaryName = GetDictionaryName(styleType);
                DBDictionary stylesDict = (DBDictionary)tr.GetObject(autoDesk_PNPDict.GetAt(dictionaryName), OpenMode.ForRead);
                Style style = stylesDict.Contains(symbol) ? tr.GetObject(stylesDict.GetAt(symbol), OpenMode.ForRead, false) as Style : null;
                if (style != null)
                {
                    return style.Name;
                }

                tr.Commit();
            }

            return string.Empty;
        }

        /// <summary>
        /// Opens the style through the database the id belongs to, so callers need not pass a
        /// database. With no try, an id that cannot be opened throws to the caller;
        /// GetObjectStyleName calls this inside its own try.
        /// </summary>
        public static string GetStyleNameFromId(ObjectId styleId)
        {
            AcadDatabase db = styleId.Database;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                Style style = tr.GetObject(styleId, OpenMode.ForRead) as Style;
                if (style != null)
                {
                    return style.Name;
                }

                tr.Commit();
            }

            return string.Empty;
         }

        /// <summary>
        /// Same as GetStyleNameFromId, returning SymbolName instead of Name.
        /// </summary>
        public static string GetStyleSymbolNameFromId(ObjectId styleId)
        {
            AcadDatabase db = styleId.Database;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                Style style = tr.GetObject(styleId, OpenMode.ForRead) as Style;
                if (style != null)
                {
                    return style.SymbolName;
                }

                tr.Commit();
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns the name of the dictionary name based on the style type
        /// </summary>
        public static string GetDictionaryName(StyleType type)
        {
            // The lookup and copy methods pick their dictionary through this mapping, while the
            // Remove methods name the same dictionaries directly.
            switch (type)
            {
                case StyleType.Symbol:
                    return "PNP_STYLES";
                case StyleType.Annotation:
                    return "PNP_ANNOTATIONSTYLES";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// gets the name of the style for the passed object
        /// </summary>
        /// <param name="objId">
        /// entity
        /// </param>
        /// <returns>
        /// style name
        /// </returns>
        public static string GetObjectStyleName(ObjectId objId)
        {
            // Finds an entity's style name by trying, in order, Asset, P&ID LineSegment and P&ID
            // annotation, each with its own style id property. A non-entity, an entity of none of
            // these kinds, an invalid style id or any exception all give null.
            try
            {
                using (var tr = objId.Database.TransactionManager.StartTransaction())
                {
                    //// Get Object as Entity.
                    Entity entity = tr.GetObject(objId, OpenMode.ForRead, false) as Entity;
                    if (entity == null)
                    {
                        return null;
                    }

                    //// is it an Asset
                    Asset asset = entity as Asset;
                    if (asset != null)
                    {
                        // IsValid is checked before the id is opened. An asset whose style id is
                        // invalid returns null at once rather than falling through to the later
                        // checks.
                        if (asset.StyleId.IsValid)
                        {
                            // GetStyleNameFromId starts its own transaction on the same database,
                            // nested inside this one.
                            return GetStyleNameFromId(asset.StyleId);
                        }

                        return null;
                    }

                    //// could be PNID LineSegment
                    LineSegment lineSegment = entity as LineSegment;
                    if (lineSegment != null)
                    {
                        if (lineSegment.StyleID.IsValid)
                        {
                            return GetStyleNameFromId(lineSegment.StyleID);
                        }

                        return null;
                    }

                    //// annotation
                    if (PnIDAnnotationUtils.IsPnIDAnnotation(entity))
                    {
                        // Annotation wraps the entity's id and is disposed by the using once its
                        // StyleId has been read.
                        using (Annotation annotation = new Annotation(entity.ObjectId))
                        {
                            if (annotation.StyleId.IsValid)
                            {
                                return GetStyleNameFromId(annotation.StyleId);
                            }
                        }
                    }
                }
            }
            catch 
            {
            }

            // Also reached when an annotation has an invalid style id, since that branch has no
            // return of its own.
            return null;
        }

        /// <summary>
        /// True when the id opens as an Asset. Any failure to open is swallowed and gives false.
        /// </summary>
        public static bool IsAsset(ObjectId objId)
        {
            try
            {
                using (Transaction tr = objId.Database.TransactionManager.StartTransaction())
                {
                    //// Get Object as  for reading
                    Asset asset = tr.GetObject(objId, OpenMode.ForRead, false) as Asset;
                    tr.Commit();

                    return (asset != null);
                }
            }
            catch 
            {
            }

            return false;
        }

        /// <summary>
        /// gets the symobl name of the style of the passed object
        /// </summary>
        /// <param name="objId">
        /// entity
        /// </param>
        /// <returns>
        /// symobl name
        /// </returns>
        public static string GetObjectStyleSymbolName(ObjectId objId)
        {
            // Mirrors GetObjectStyleName, returning the style's SymbolName instead of its Name
            // through GetStyleSymbolNameFromId.
            try
            {
                using (var tr = objId.Database.TransactionManager.StartTransaction())
                {
                    //// Get Object as  for reading
                    Entity entity = tr.GetObject(objId, OpenMode.ForRead, false) as Entity;
                    if (entity == null)
                    {
                        return null;
                    }

                    //// is it an Asset
                    Asset asset = entity as Asset;
                    if (asset != null)
                    {
                        if (asset.StyleId.IsValid)
                        {
                            return GetStyleSymbolNameFromId(asset.StyleId);
                        }

                        return null;
                    }

                    //// could be PNID LineSegment
                    LineSegment lineSegment = entity as LineSegment;
                    if (lineSegment != null)
                    {
                        if (lineSegment.StyleID.IsValid)
                        {
                            return GetStyleSymbolNameFromId(lineSegment.StyleID);
                        }

                        return null;
                    }

                    //// annotation
                    if (PnIDAnnotationUtils.IsPnIDAnnotation(entity))
                    {
                        using (Annotation annotation = new Annotation(entity.ObjectId))
                        {
                            if (annotation.StyleId.IsValid)
                            {
                                return GetStyleSymbolNameFromId(annotation.StyleId);
                            }
                        }
                    }
                }
            }
            catch 
            {
            }

            return null;
        }

        /// <summary>
        /// Reads the color index of a symbol style in PNP_STYLES by key. The transaction is never
        /// committed and is aborted on dispose, which discards nothing since it only reads. A
        /// missing key, a non-Style entry or any exception gives null.
        /// </summary>
        public static short? GetSymbolColorIndex(AcadDatabase db, string symbolName)
        {
            try
            {
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    DBDictionary stylesDictionary = GetPIDStylesDictionary(db, tr);
                    if (stylesDictionary.Contains(symbolName))
                    {
                        Style style = tr.GetObject(stylesDictionary.GetAt(symbolName), OpenMode.ForRead, false) as Style;
                        if (style != null)
                        {
                            // Only the index is returned; the other parts of the style's Color are
                            // not.
                            return style.Color.ColorIndex;
                        }
                    }
                }
            }
            catch (System.Exception)
            {
            }

            return null;
        }

        /// <summary>
        /// Resolves the style's LayerId to a layer name through DatabaseUtils.GetLayerName, inside
        /// the same transaction. Null when the key is missing, the entry is not a Style, or
        /// anything throws.
        /// </summary>
        public static string GetSymbolLayerName(AcadDatabase db, string symbolName)
        {
            try
            {
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    DBDictionary stylesDictionary = GetPIDStylesDictionary(db, tr);
                    if (stylesDictionary.Contains(symbolName))
                    {
                        Style style = tr.GetObject(stylesDictionary.GetAt(symbolName), OpenMode.ForRead, false) as Style;
                        if (style != null)
                        {
                            return DatabaseUtils.GetLayerName(db, tr, style.LayerId);
                        }
                    }
                }
            }
            catch (System.Exception)
            {
            }

            return null;
        }

        /// <summary>
        /// Same pattern as the layer getter, resolving LinetypeId to a linetype name through
        /// DatabaseUtils.GetLineTypeName.
        /// </summary>
        public static string GetSymbolLineType(AcadDatabase db, string symbolName)
        {
            try
            {
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    DBDictionary stylesDictionary = GetPIDStylesDictionary(db, tr);
                    if (stylesDictionary.Contains(symbolName))
                    {
                        Style style = tr.GetObject(stylesDictionary.GetAt(symbolName), OpenMode.ForRead, false) as Style;
                        if (style != null)
                        {
                            return DatabaseUtils.GetLineTypeName(db, tr, style.LinetypeId);
                        }
                    }
                }
            }
            catch (System.Exception)
            {
            }

            return null;
        }

        /// <summary>
        /// The nullable return lets callers tell a missing style, which gives null, apart from any
        /// real LineWeight value.
        /// </summary>
        public static LineWeight? GetSymbolLineWeight(AcadDatabase db, string symbolName)
        {
            try
            {
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    DBDictionary stylesDictionary = GetPIDStylesDictionary(db, tr);
                    if (stylesDictionary.Contains(symbolName))
                    {
                        Style style = tr.GetObject(stylesDictionary.GetAt(symbolName), OpenMode.ForRead, false) as Style;
                        if (style != null)
                        {
                            return style.LineWeight;
                        }
                    }
                }
            }
            catch (System.Exception)
            {
            }

            return null;
        }

        /// <summary>
        /// Returns the raw LinetypeScale; as with the other getters, null means there is no such
        /// symbol style or an error occurred.
        /// </summary>
        public static double? GetSymbolLineTypeScale(AcadDatabase db, string symbolName)
        {
            try
            {
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    DBDictionary stylesDictionary = GetPIDStylesDictionary(db, tr);
                    if (stylesDictionary.Contains(symbolName))
                    {
                        Style style = tr.GetObject(stylesDictionary.GetAt(symbolName), OpenMode.ForRead, false) as Style;
                        if (style != null)
                        {
                            return style.LinetypeScale;
                        }
                    }
                }
            }
            catch (System.Exception)
            {
            }

            return null;
        }

        /// <summary>
        /// ScaleFactor exists on AssetStyle and AnnotationStyle, so those are tried in that order.
        /// Any other Style kind found under the key gives null, as does a missing key.
        /// </summary>
        public static double? GetSymbolScaleFactor(AcadDatabase db, string symbolName)
        {
            try
            {
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    DBDictionary stylesDictionary = GetPIDStylesDictionary(db, tr);
                    if (stylesDictionary.Contains(symbolName))
                    {
                        Style style = tr.GetObject(stylesDictionary.GetAt(symbolName), OpenMode.ForRead, false) as Style;
                        if (style != null)
                        {
                            AssetStyle assetStyle = style as AssetStyle;
                            if (assetStyle != null)
                            {
                                return assetStyle.ScaleFactor;
                            }
                            else
                            {
                                AnnotationStyle annotationStyle = style as AnnotationStyle;
                                if (annotationStyle != null)
                                {
                                    return annotationStyle.ScaleFactor;
                                }
                            }
                        }
                    }
                }
            }
            catch (System.Exception)
            {
            }

            return null;
        }

        /// <summary>
        /// gets the tag format dictionary ID held by the specified database
        /// </summary>
        private static ObjectId GetTagsDictionaryId(AcadDatabase db)
        {
            // Provides the owner id that CopyTag passes to CloneDBObject. Any failure, such as a
            // missing Autodesk_PNP or PNP_TAGFORMAT, is logged and gives ObjectId.Null.
            try
            {
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    DBDictionary namedObjectDict = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
                    DBDictionary autoDesk_PNPDict = (DBDictionary)tr.GetObject(namedObjectDict.GetAt("Autodesk_PNP"), OpenMode.ForRead);
                    // The dictionary is opened for write here, but only its id leaves this method.
                    return
                        ((DBDictionary)tr.GetObject(autoDesk_PNPDict.GetAt("PNP_TAGFORMAT"), OpenMode.ForWrite)).ObjectId;
                }
            }
            catch (System.Exception ex)
            {
                Log.Error("[GetTagsDictionary] - exception", ex);
            }

            return ObjectId.Null;
        }

        /// <summary>
        /// gets the dictionary ID held by the specified database
        /// </summary>
        /// <param name="db">database</param>
        /// <param name="type">style type</param>
        /// <returns>dictionary ID</returns>
        private static ObjectId GetDictionaryId(AcadDatabase db, StyleType type)
        {
            // Returns the id of the styles dictionary for type. CopyStyle and the helpers that
            // clone flow arrow, multiline and auto-nozzle styles use it as the clone owner. Errors
            // are logged and give ObjectId.Null.
            try
            {
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    DBDictionary namedObjectDict = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
                    DBDictionary autoDesk_PNPDict = (DBDictionary)tr.GetObject(namedObjectDict.GetAt("Autodesk_PNP"), OpenMode.ForRead);
                    string dictionaryName = GetDictionaryName(type);
                    DBDictionary stylesDict = (DBDictionary)tr.GetObject(autoDesk_PNPDict.GetAt(dictionaryName), OpenMode.ForRead);
                    tr.Commit();

                    return stylesDict.ObjectId;
                }
            }
            catch (System.Exception ex)
            {
                Log.Error("[GetDictionaryId] - exception", ex);
            }

            return ObjectId.Null;
        }

        /// <summary>
        /// duplicates the passed dbobject and adds it to the data base
        /// </summary>
        /// <param name="objId">objectid of the dataobject to clone</param>
        /// <param name="ownerObjId">owner</param>
        /// <returns>cloned object ID</returns>
        private static ObjectId CloneDBObject(ObjectId objId, ObjectId ownerObjId)
        {
            // Copies one object into the database that owns ownerObjId, appending it under that
            // owner, and returns the new id. WblockCloneObjects works across databases, and the
            // IdMapping records source-to-clone pairs so the clone's id can be read back. Any
            // exception is logged and gives ObjectId.Null.
            try
            {
                using (var tr = objId.Database.TransactionManager.StartTransaction())
                {
                    // DestinationDatabase is taken from the owner id, so the clone lands in
                    // whichever database owns ownerObjId, which can differ from objId's.
                    IdMapping mapping = new IdMapping { DestinationDatabase = ownerObjId.Database };
                    ObjectIdCollection idToClone = new ObjectIdCollection(new[] { objId });

                    // DuplicateRecordCloning.Ignore keeps an existing same-named record in the
                    // destination instead of replacing it. Passing false for the last argument
                    // means id translation is not deferred.
                    objId.Database.WblockCloneObjects(
                            idToClone, ownerObjId, mapping, DuplicateRecordCloning.Ignore, false);
                    tr.Commit();

                    // Lookup returns the IdPair recorded for the source id, and its Value is the
                    // id on the destination side.
                    return mapping.Lookup(objId).Value;
                }
            }
            catch (System.Exception ex)
            {
                Log.Error("[CloneDBObject] - exception", ex);
            }

            return ObjectId.Null;
        }

        /// <summary>
        /// synchronizes the common parts between source and target styles
        /// </summary>
        /// <param name="srcStyle">
        /// source style
        /// </param>
        /// <param name="tgtStyle">
        /// target style
        /// </param>
        private static void SyncStyle(Style srcStyle, Style tgtStyle)
        {
            // Copies the shared Style properties, then remaps LinetypeId and LayerId by name,
            // since ids from the source database point into that database. This overload is chosen
            // over the public SyncStyle by its argument types. The caller must already have
            // tgtStyle open for write.
            tgtStyle.Color = srcStyle.Color;
            tgtStyle.TagType = srcStyle.TagType;
            tgtStyle.LineWeight = srcStyle.LineWeight;
            tgtStyle.LinetypeScale = srcStyle.LinetypeScale;
            tgtStyle.UseDatabaseColor = srcStyle.UseDatabaseColor;
            tgtStyle.UseDatabaseLayer = srcStyle.UseDatabaseLayer;
            tgtStyle.UseDatabaseLinetype = srcStyle.UseDatabaseLinetype;
            tgtStyle.UseDatabaseLinetypeScale = srcStyle.UseDatabaseLinetypeScale;
            tgtStyle.UseDatabaseLineWeight = srcStyle.UseDatabaseLineWeight;
            tgtStyle.UseDatabasePlotStyle = srcStyle.UseDatabasePlotStyle;

            // Linetype is handled before layer; either step may clone a record into the target
            // database.
            SyncLineType(srcStyle, tgtStyle);
            SyncLayers(srcStyle, tgtStyle);
        }

        /// <summary>
        /// synchronizes the common parts between source and target tag formats
        /// </summary>
        /// <param name="srcTagFormat">source tag format</param>
        /// <param name="tgtTagFormat">target tag format</param>
        private static void SyncTagFormat(TagFormat srcTagFormat, TagFormat tgtTagFormat)
        {
            // Name is not copied here. CopyTag sets it on the clone before SyncTag runs, and
            // SyncTag finds its target by that name.
            tgtTagFormat.ClassName = srcTagFormat.ClassName;
            tgtTagFormat.Description = srcTagFormat.Description;
            tgtTagFormat.FlagValue = srcTagFormat.FlagValue;
            tgtTagFormat.FormatString = srcTagFormat.FormatString;
        }

        /// <summary>
        /// synchronizes the attributes of the source and target annotation styles
        /// </summary>
        /// <param name="srcAnnoStyle">
        /// source annotation style
        /// </param>
        /// <param name="tgtAnnoStyle">
        /// target annotation style
        /// </param>
        private static void SyncAnnotationStyle(AnnotationStyle srcAnnoStyle, AnnotationStyle tgtAnnoStyle)
        {
            // The shared Style properties, layer and linetype go first, then the annotation-only
            // settings.
            SyncStyle(srcAnnoStyle, tgtAnnoStyle);

            tgtAnnoStyle.AnnotationAutoInsertOptions = srcAnnoStyle.AnnotationAutoInsertOptions;
            tgtAnnoStyle.Linked = srcAnnoStyle.Linked;
            tgtAnnoStyle.PositionalOffset = srcAnnoStyle.PositionalOffset;
            tgtAnnoStyle.ScaleFactor = srcAnnoStyle.ScaleFactor;
            tgtAnnoStyle.ScaleMode = srcAnnoStyle.ScaleMode;
            tgtAnnoStyle.ScaleOnInsert = srcAnnoStyle.ScaleOnInsert;
            tgtAnnoStyle.UseTargetProps = srcAnnoStyle.UseTargetProps;
        }

        /// <summary>
        /// synchronizes the attributes of the source and target line styles
        /// </summary>
        /// <param name="srcLineStyle">
        /// source line style
        /// </param>
        /// <param name="tgtLineStyle">
        /// target line style
        /// </param>
        private static void SyncLineStyle(LineStyle srcLineStyle, LineStyle tgtLineStyle)
        {
            // After the shared properties and the four line settings, the flow arrow and multiline
            // style references are remapped to target ids.
            SyncStyle(srcLineStyle, tgtLineStyle);

            tgtLineStyle.FlagType = srcLineStyle.FlagType;
            tgtLineStyle.GapPriority = srcLineStyle.GapPriority;
            tgtLineStyle.ShowFlowDirection = srcLineStyle.ShowFlowDirection;
            tgtLineStyle.SlineType = srcLineStyle.SlineType;

            // Flow arrow is remapped before the multiline style; each may clone a symbol style
            // into the target PNP_STYLES.
            SyncFlowArrowStyle(srcLineStyle, tgtLineStyle);
            SyncMlineStyle(srcLineStyle, tgtLineStyle);
        }

        /// <summary>
        /// Points the target line style's MlineStyleId at a target object. It uses the target
        /// symbol style whose key equals the source object's Name when one exists, otherwise a
        /// clone of the source object added to the target PNP_STYLES. A null source id clears the
        /// target id.
        /// </summary>
        private static void SyncMlineStyle(LineStyle srcLineStyle, LineStyle tgtLineStyle)
        {
            if (srcLineStyle.MlineStyleId != ObjectId.Null)
            {
                // The referenced object is read as an AssetStyle. If it is another kind or cannot
                // be opened, the error is logged and the target's current id is kept.
                AssetStyle srcMlineStyle = GetDBObject(srcLineStyle.Database, srcLineStyle.MlineStyleId) as AssetStyle;
                if (srcMlineStyle != null)
                {
                    // GetStyleDBObject opens its own transaction on the target database, nested in
                    // the one the caller holds, so the style found here stays usable after that
                    // transaction commits.
                    DBObject newMlineStyle = GetStyleDBObject(tgtLineStyle.Database, StyleType.Symbol, srcMlineStyle.Name);
                    if (newMlineStyle != null)
                    {
                        // Reusing the existing target style keeps its own settings instead of
                        // overwriting them from the source.
                        tgtLineStyle.MlineStyleId = newMlineStyle.ObjectId;
                    }
                    else
                    {
                        // If cloning fails, CloneDBObject returns ObjectId.Null, and that value is
                        // assigned, clearing the target's reference.
                        ObjectId mlineStyleId = CloneDBObject(srcMlineStyle.ObjectId, GetDictionaryId(tgtLineStyle.Database, StyleType.Symbol));
                        tgtLineStyle.MlineStyleId = mlineStyleId;
                    }
                }
                else
                {
                    Log.Error("[SyncMlineStyle] - srcMlineStyle null");
                }
            }
            else
            {
                tgtLineStyle.MlineStyleId = ObjectId.Null;
            }

        }

        /// <summary>
        /// Same remapping as SyncMlineStyle, applied to FlowArrowStyleId. It reuses the target
        /// symbol style with the source's name, or else clones the source into the target
        /// PNP_STYLES; a null source id clears the target id.
        /// </summary>
        private static void SyncFlowArrowStyle(LineStyle srcLineStyle, LineStyle tgtLineStyle)
        {
            
            if (srcLineStyle.FlowArrowStyleId != ObjectId.Null)
            {
                AssetStyle srcFlowArrow = GetDBObject(srcLineStyle.Database, srcLineStyle.FlowArrowStyleId) as AssetStyle;
                if (srcFlowArrow != null)
                {
                    DBObject newFlowArrowStyle = GetStyleDBObject(tgtLineStyle.Database, StyleType.Symbol, srcFlowArrow.Name);
                    if (newFlowArrowStyle != null)
                    {
                        tgtLineStyle.FlowArrowStyleId = newFlowArrowStyle.ObjectId;
                    }
                    else
                    {
                        // A failed clone yields ObjectId.Null, which then clears the target's flow
                        // arrow reference.
                        ObjectId flowArrowId = CloneDBObject(srcFlowArrow.ObjectId, GetDictionaryId(tgtLineStyle.Database, StyleType.Symbol));
                        tgtLineStyle.FlowArrowStyleId = flowArrowId;
                    }
                }
                else
                {
                    Log.Error("[SyncFlowArrowStyle] - srcFlowArrow null");
                }
            }
            else
            {
                tgtLineStyle.FlowArrowStyleId = ObjectId.Null;
            }
        }
        /// <summary>
        /// syncs the LineTypeid of the target style with the source style
        /// </summary>
        /// <param name="srcStyle">
        /// source style
        /// </param>
        /// <param name="tgtStyle">
        /// target style
        /// </param>
        private static void SyncLineType(Style srcStyle, Style tgtStyle)
        {
            // Maps the source linetype to the target by name. Example: a source style using a
            // linetype named DASHED, in a target that already has DASHED, gets the target's own
            // record, so the target's definition is kept. If the target lacks it, the source
            // record is cloned into the target's linetype table. A null source id clears the
            // target's id.
            if (srcStyle.LinetypeId != ObjectId.Null)
            {
                LinetypeTableRecord srcLineType = GetDBObject(srcStyle.Database, srcStyle.LinetypeId) as LinetypeTableRecord;
                if (srcLineType != null)
                {
                    // This transaction only reads the linetype table; tgtStyle itself was opened
                    // by the caller's transaction.
                    using (var tr = tgtStyle.Database.TransactionManager.StartTransaction())
                    {
                        LinetypeTable linetypeTable = tr.GetObject(tgtStyle.Database.LinetypeTableId, OpenMode.ForRead, false) as LinetypeTable;

                        if (linetypeTable.Has(srcLineType.Name))
                        {
                            // The indexer returns the target's own record id for that name, which
                            // belongs to the target database as the style does.
                            ObjectId newLineTypeId = linetypeTable[srcLineType.Name];
                            tgtStyle.LinetypeId = newLineTypeId;
                        }
                        else
                        {
                            // no linetype with the same name so clone the linetype from the src and put it in the LT database
                            ObjectId newLineId = CloneDBObject(srcLineType.ObjectId, linetypeTable.Id);
                            tgtStyle.LinetypeId = newLineId;
                        }
                    }
                }
                else
                {
                    // The source id is set but does not open as a linetype record, so this is
                    // logged and the target keeps its current linetype id.
                    Log.Error("[SyncLineType] - srcLineType null");
                }
            }
            else
            {
                tgtStyle.LinetypeId = ObjectId.Null;
            }
        }

        /// <summary>
        /// syncs the LayerId of the target style with the source style
        /// </summary>
        /// <param name="srcStyle">
        /// source style
        /// </param>
        /// <param name="tgtStyle">
        /// target style
        /// </param>
        private static void SyncLayers(Style srcStyle, Style tgtStyle)
        {
            // Same name matching as SyncLineType, applied to layers. An existing target layer of
            // the same name is reused, otherwise the source layer record is cloned into the target
            // layer table. A null source id clears the target's LayerId.
            if (srcStyle.LayerId != ObjectId.Null)
            {
                LayerTableRecord srcLayer = GetDBObject(srcStyle.Database, srcStyle.LayerId) as LayerTableRecord;
                if (srcLayer != null)
                {
                    using (var tr = tgtStyle.Database.TransactionManager.StartTransaction())
                    {
                        LayerTable layerTable = tr.GetObject(tgtStyle.Database.LayerTableId, OpenMode.ForRead, false) as LayerTable;

                        if (layerTable.Has(srcLayer.Name))
                        {
                            // Reusing the target's layer keeps that layer's own color, linetype
                            // and other settings rather than the source's.
                            ObjectId newLayerId = layerTable[srcLayer.Name];
                            tgtStyle.LayerId = newLayerId;
                        }
                        else
                        {
                            // no Layer with the same name so clone the Layer from the src and put it in the tgt database
                            ObjectId newLayerId = CloneDBObject(srcLayer.ObjectId, layerTable.Id);
                            tgtStyle.LayerId = newLayerId;
                        }
                    }
                }
                else
                {
                    // An unreadable source layer is only logged; the target's LayerId is left
                    // unchanged.
                    Log.Error("[SyncLayers] - srcLayer null");
                }
            }
            else
            {
                tgtStyle.LayerId = ObjectId.Null;
            }
        }

        /// <summary>
        /// synchronizes the attributes of the source and target asset styles
        /// </summary>
        /// <param name="srcAssetStyle">
        /// source asset style
        /// </param>
        /// <param name="tgtAssetStyle">
        /// target asset style
        /// </param>
        private static void SyncAssetStyle(AssetStyle srcAssetStyle, AssetStyle tgtAssetStyle)
        {
            // After the shared properties and the six asset settings, the auto-nozzle reference is
            // handled according to the two AutoNozzle flags.
            SyncStyle(srcAssetStyle, tgtAssetStyle);

            tgtAssetStyle.ScaleFactor = srcAssetStyle.ScaleFactor;
            tgtAssetStyle.ScaleOnInsert = srcAssetStyle.ScaleOnInsert;
            tgtAssetStyle.ScaleMode = srcAssetStyle.ScaleMode;
            tgtAssetStyle.RotateOnInsert = srcAssetStyle.RotateOnInsert;
            tgtAssetStyle.MirrorOnInsert = srcAssetStyle.MirrorOnInsert;
            tgtAssetStyle.JoinType = srcAssetStyle.JoinType;

            // Rules for the AutoNozzle flags: a true source flag, whatever the target's flag,
            // remaps the reference; a false source with a true target clears the target's
            // AutoNozzleStyleId; both false changes nothing. Example: with source true and target
            // false the flags differ and the source is true, so syncAutonozzle becomes true.
            bool syncAutonozzle = false;
            if (srcAssetStyle.AutoNozzle != tgtAssetStyle.AutoNozzle)
            {
                if (!srcAssetStyle.AutoNozzle)
                {
                    // Only the id is cleared here; the target's AutoNozzle flag is not written by
                    // this method.
                    tgtAssetStyle.AutoNozzleStyleId = ObjectId.Null;
                }
                else
                {
                    syncAutonozzle = true;
                }
            }
            else if (srcAssetStyle.AutoNozzle)
            {
                syncAutonozzle = true;
            }

            if (syncAutonozzle)
            {
                // Looks up the source's auto-nozzle style. An id that does not open makes
                // GetDBObject return null, which is logged and leaves the target id as it was.
                AssetStyle srcAutonozzle = GetDBObject(srcAssetStyle.Database, srcAssetStyle.AutoNozzleStyleId) as AssetStyle;
                if (srcAutonozzle != null)
                {
                    // Reuses the target symbol style whose key matches the source auto-nozzle's
                    // Name, or else clones the source into the target PNP_STYLES.
                    DBObject newAutonozzleStyle = GetStyleDBObject(tgtAssetStyle.Database, StyleType.Symbol, srcAutonozzle.Name);
                    if (newAutonozzleStyle != null)
                    {
                        tgtAssetStyle.AutoNozzleStyleId = newAutonozzleStyle.ObjectId;
                    }
                    else
                    {
                        ObjectId autonozzleId = CloneDBObject(srcAutonozzle.ObjectId, GetDictionaryId(tgtAssetStyle.Database, StyleType.Symbol));
                        tgtAssetStyle.AutoNozzleStyleId = autonozzleId;
                    }
                }
                else
                {
                    Log.Error("[SyncAssetStyle] - srcAutonozzle null");
                }
            }          
        }

        /// <summary>
        /// gets the class styles
        /// </summary>
        /// <param name="db">project data base</param>
        /// <param name="className">class name</param>
        /// <param name="type">style type</param>
        /// <returns>style name collection</returns>
        private static StringCollection GetClassStyleNames(AcadDatabase db, string className, StyleType type)
        {
            // The Symbol type keeps only AssetStyle entries and Annotation keeps only
            // AnnotationStyle entries, so entries of other Style kinds are not listed even when
            // their ClassName matches. Exceptions are logged and the names found so far are
            // returned.
            StringCollection names = new StringCollection();
            try
            {
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    DBDictionary namedObjectDict = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
                    DBDictionary autoDesk_PNPDict = (DBDictionary)tr.GetObject(namedObjectDict.GetAt("Autodesk_PNP"), OpenMode.ForRead);
                    string dictionaryName = GetDictionaryName(type);
                    DBDictionary stylesDict = (DBDictionary)tr.GetObject(autoDesk_PNPDict.GetAt(dictionaryName), OpenMode.ForRead);

                    foreach (DBDictionaryEntry entry in stylesDict)
                    {
                        DBObject dbObject = tr.GetObject(stylesDict.GetAt(entry.Key), OpenMode.ForRead, false);
                        Style style = null;
                        if (type == StyleType.Symbol)
                        {
                            style = dbObject as AssetStyle;
                        }
                        else if (type == StyleType.Annotation)
                        {
                            style = dbObject as AnnotationStyle;
                        }

                        // ClassName must match className exactly, with case-sensitive ordinal
                        // comparison; the returned value is the style's Name, not the dictionary
                        // key.
                        if (style != null && className == style.ClassName)
                        {
                            names.Add(style.Name);
                        }
                    }

                    tr.Commit();
                }
            }
            catch (System.Exception ex)
            {
                Log.Error("[GetClassStyleNames] - exception", ex);
            }

            return names;
        }

        /// <summary>
        /// Erases the object stored under objectName in the given sub-dictionary of Autodesk_PNP.
        /// True means the transaction reached commit; false means the sub-dictionary was missing or
        /// some step threw.
        /// </summary>
        private static bool EraseDictionaryEntry(AcadDatabase db, string objectName, string dictionaryName)
        {
            try
            {
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    DBDictionary namedObjectDict = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
                    DBDictionary autoDesk_PNPDict = (DBDictionary)tr.GetObject(
                        namedObjectDict.GetAt("Autodesk_PNP"), OpenMode.ForRead);

                    DBDictionary objDict;
                    try
                    {
                        // Opened for write so that an entry can be erased. A missing
                        // sub-dictionary surfaces as KeyNotFound from GetAt.
                        objDict = (DBDictionary)tr.GetObject(autoDesk_PNPDict.GetAt(dictionaryName), OpenMode.ForWrite);
                    }
                    catch (Autodesk.AutoCAD.Runtime.Exception ex)
                    {
                        // KeyNotFound means the sub-dictionary doesn't exist and quietly returns
                        // false. Any other AutoCAD error is logged and rethrown, then caught by
                        // the outer catch, which also returns false.
                        if (ex.ErrorStatus != Autodesk.AutoCAD.Runtime.ErrorStatus.KeyNotFound)
                        {
                            string errorMsg = string.Format(
                                "[EraseDictionaryEntry] - objectName: {0}, dictionaryName: {1}", 
                                objectName,
                                dictionaryName);
                            Log.Error(errorMsg, ex);
                            throw;
                        }

                        return false;
                    }

                    // A name that is not in the dictionary makes GetAt throw, which the outer
                    // catch turns into false.
                    ObjectId objId = objDict.GetAt(objectName);

                    if (objId != ObjectId.Null)
                    {
                        // Opened for write because Erase needs write access to the object.
                        DBObject obj = tr.GetObject(objId, OpenMode.ForWrite);
                        obj.Erase();
                    }

                    tr.Commit();

                    // Returned whenever the commit is reached, including when the id was null and
                    // nothing was erased.
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }
    }
}
