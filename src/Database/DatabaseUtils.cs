/*
 * Static helpers over two stores: rows of the Plant project's PnPDatabase, and the symbol tables
 * and dictionaries of AutoCAD drawings. Row helpers read, default and write column values, look up
 * the tag registry, and keep a comma-separated "AcquisitionProperties" list per row. Most row
 * reads go through GetRow and swallow exceptions, so callers get null, partly filled arrays or
 * defaults instead of errors. Drawing helpers usually come in pairs: the overload taking a
 * Database and Transaction does the work, and the short overload resolves the active document
 * through CurrentDrawing and wraps the call in its own open-close transaction.
 * PnPDatabaseMultiEditStart and PnPDatabaseMultiEditEnd must be called as a pair around a batch of
 * row edits.
 */
using FenroNor.AcPlant.Project;
using FenroNor.PlantToolsCommon;
using FenroNor.PlantToolLogger;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Windows;
using Autodesk.ProcessPower.DataLinks;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.ProjectManager;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Reflection;

using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Autodesk.ProcessPower.Styles;

namespace FenroNor.AcPlant.Database
{
    using Database = Autodesk.AutoCAD.DatabaseServices.Database;
    using Project = Autodesk.ProcessPower.ProjectManager.Project;

    public static class DatabaseUtils
    {
        #region - comon -
        /// <summary>
        /// Asks LogHelper for the logger on every access instead of caching it in a field.
        /// </summary>
        private static log4net.ILog Log
        {
            get
            {
                return LogHelper.Log();
            }
        }
        /// <summary>
        /// Requests only the PnPID column so the lookup stays small; the row counts as valid when
        /// GetRow returns non-null.
        /// </summary>
        public static bool IsObjectValid(PnPDatabase pnpDb, long rowId)
        {
            try
            {
                StringCollection propertyNames = new StringCollection { "PnPID" };
                PnPRow row = pnpDb.GetRow((int)rowId, propertyNames);
                return row != null;
            }
            catch (Exception ex)
            {
                // Any exception from the lookup is logged at debug level only and reported as "not
                // valid" rather than rethrown.
                Log.Debug("[IsObjectValid] - ex", ex);
                return false;
            }
        }

       /// <summary>
       /// true if the undecorated property name is Tag
       /// </summary>
        public static bool IsTagProperty(string propertyName)
        {
            // StringUtils first reduces the column name to its undecorated form; the match ignores
            // case, so "TAG" and "tag" also count.
            return StringUtils.GetUndecoratedColumnName(propertyName).Equals("Tag", StringComparison.InvariantCultureIgnoreCase);
        }
        #endregion

        #region - Object property -
        /// <summary>
        /// Non-null input passes through unchanged with the flag false. A null is replaced by the
        /// zero or empty value of the column's declared type, found through the row's table, so a
        /// null in an int column comes back as 0 with isNullConverted true. The result stays null
        /// with the flag false when the row is null, the name is blank, the column type is null, or
        /// the type is not in the list below (sbyte among them).
        /// </summary>
        public static object ConvertNullToObjectPropertyValue(object objectPropertyValue, PnPRow row, string propName, out bool isNullConverted)
        {
            isNullConverted = false;
            object objectValue = objectPropertyValue;
            if (objectPropertyValue == null)
            {
                if (row != null && string.IsNullOrWhiteSpace(propName) == false)
                {
                    // The cast to PnPAbstractRow is what gives access to the owning table and its
                    // column metadata.
                    Type columnType = ((PnPAbstractRow)row).Table.AllColumns[propName].ColumnType;
                    if (columnType != null)
                    {
                        if (columnType == typeof(short))
                        {
                            objectValue = (short)0;
                        }
                        else if (columnType == typeof(int))
                        {
                            objectValue = 0;
                        }
                        else if (columnType == typeof(long))
                        {
                            objectValue = (long)0;
                        }
                        else if (columnType == typeof(double))
                        {
                            objectValue = (double)0;
                        }
                        else if (columnType == typeof(string))
                        {
                            objectValue = "";
                        }
                        else if (columnType == typeof(bool))
                        {
                            objectValue = false;
                        }
                        else if (columnType == typeof(Guid))
                        {
                            objectValue = Guid.Empty;
                        }
                        else if (columnType == typeof(decimal))
                        {
                            objectValue = (decimal)0;
                        }
                        else if (columnType == typeof(float))
                        {
                            objectValue = (float)0;
                        }
                        else if (columnType == typeof(ushort))
                        {
                            objectValue = (ushort)0;
                        }
                        else if (columnType == typeof(uint))
                        {
                            objectValue = (uint)0;
                        }
                        else if (columnType == typeof(ulong))
                        {
                            objectValue = (ulong)0;
                        }
                        else if (columnType == typeof(char))
                        {
                            // default(char) is '\0' and default(DateTime) is DateTime.MinValue,
                            // the same values an uninitialised field of those types would hold.
                            objectValue = default(char);
                        }
                        else if (columnType == typeof(DateTime))
                        {
                            objectValue = default(DateTime);
                        }
                        else if (columnType == typeof(sbyte))
                        {
                            // 8 - bit signed int    - not supported
                        }
                    }
                }
                // The flag reports whether a substitute was actually found, so callers can tell a
                // stored value from a supplied default.
                isNullConverted = (objectValue != null);
            }
            return objectValue;
        }
        /// <summary>
        /// Loads the row with only the requested column. A failure to load the row is logged as an
        /// error; a failure reading the column is swallowed silently. Either way the result is
        /// null. With nullConvert, a null column value becomes its type default, and the flag from
        /// the converter is discarded.
        /// </summary>
        public static object GetObjectProperty(PnPDatabase pnpDb, int rowId, string propName, bool nullConvert = false)
        {
            object objectPropertyValue = null;
            PnPRow row = null;
            try
            {
                StringCollection propertyNames = new StringCollection { propName };
                row = pnpDb.GetRow(rowId, propertyNames);
            }
            catch (Exception ex)
            {
                Log.Error("[GetObjectProperty] - get row", ex);
            }

            if (row != null)
            {
                try
                {
                    if (nullConvert)
                    {
                        objectPropertyValue = ConvertNullToObjectPropertyValue(row[propName], row, propName, out _);
                    }
                    else
                    {
                        objectPropertyValue = row[propName];
                    }
                }
                catch (Exception)
                {
                }
            }
            return objectPropertyValue;
        }

        /// <summary>
        /// The result has one slot per requested name, in the same order. Slots stay null when the
        /// row can't be loaded, and exceptions from GetRow are swallowed without logging.
        /// </summary>
        public static object[] GetObjectProperties(PnPDatabase pnpDb, int rowId, StringCollection propertyNames, bool nullConvert = false)
        {
            PnPRow row = null;
            try
            {
                row = pnpDb.GetRow(rowId, propertyNames);
            }
            catch (Exception)
            {
            }
            // If propertyNames itself is null, GetRow's failure is swallowed above and the
            // exception surfaces here instead.
            object[] objectPropertyArray = new object[propertyNames.Count];
            if (row != null)
            {
                // A single try wraps the whole loop, so one failing column stops it. For names {A,
                // B, C} where reading B throws, the result is {valueA, null, null}.
                try
                {
                    var propertyNamesCount = propertyNames.Count;
                    for (int index = 0; index < propertyNamesCount; index++)
                    {
                        string name = propertyNames[index];
                        if (nullConvert)
                        {
                            objectPropertyArray[index] = ConvertNullToObjectPropertyValue(row[name], row, name, out _);
                        }
                        else
                        {
                            objectPropertyArray[index] = row[name];
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
            return objectPropertyArray;
        }

        /// <summary>
        /// Returns null, not an empty string, when the row or the value is missing, because the
        /// null-conditional skips ToString.
        /// </summary>
        public static string TryGetObjectPropertyAsString(PnPDatabase pnpDb, int rowId, string propName)
        {
            return GetObjectProperty(pnpDb, rowId, propName)?.ToString();
        }
        #endregion

        #region - Set Property -

        /// <summary>
        /// Resolves the project's DataLinksManager and hands off to the next overload, which in
        /// turn resolves the PnPDatabase.
        /// </summary>
        public static PnPRow SetObjectProperty(Project project, int rowId, string propName, object value)
        {
            return SetObjectProperty(project.DataLinksManager, rowId, propName, value);
        }

        public static PnPRow SetObjectProperty(DataLinksManager dlm, int rowId, string propName, object value)
        {
            return SetObjectProperty(dlm.GetPnPDatabase(), rowId, propName, value);
        }

        /// <summary>
        /// Loads the full row through GetObjectRow and assigns the value only when the row's table
        /// has a column of that name, so an unknown name is ignored without error. The row is
        /// returned either way, or null when it couldn't be loaded, so callers can check whether
        /// there was a target.
        /// </summary>
        public static PnPRow SetObjectProperty(PnPDatabase pnpDb, int rowId, string propName, object value)
        {
            PnPRow row = GetObjectRow(pnpDb, rowId);
            if ((row != null) && ((PnPAbstractRow)row).Table.AllColumns.Contains(propName))
            {
                ((PnPAbstractRow)row)[propName] = value;
            }
            return row;
        }
        #endregion

        #region - property as string  -
        /// <summary>
        /// Never returns null: a null value, a null row or any exception while reading gives
        /// string.Empty.
        /// </summary>
        public static string GetPropertyValueAsString(PnPRow row, string property)
        {
            try
            {
                object propertyValue = ((PnPAbstractRow)row)[property];
                if (propertyValue != null)
                    return propertyValue.ToString();
            }
            catch
            {
            }
            return string.Empty;
        }
        #endregion

        #region - object row, table, record -

        /// <summary>
        /// Loads the row with all of its columns; load errors are logged and produce null.
        /// </summary>
        public static PnPRow GetObjectRow(PnPDatabase pnpDb, int rowId)
        {
            PnPRow row = null;
            try
            {
                row = pnpDb.GetRow(rowId);
            }
            catch (Exception ex)
            {
                Log.Error("[GetObjectProperty] - get row", ex);
            }
            return row;
        }


        /// <summary>
        /// true if the tag value is registered in the tag registry
        /// </summary>
        public static bool IsTagValueUsed(PnPDatabase pnpDb, string value, out int rowIdWithTag)
        {
            // The out id is 0 whenever the method returns false, including when the database has
            // no PnPTagRegistry table.
            rowIdWithTag = 0;
            if (pnpDb.Tables.Contains("PnPTagRegistry"))
            {
                PnPTable tabTagRegistry = pnpDb.Tables["PnPTagRegistry"];
                // Builds a filter expression Tag='value' and doubles single quotes so the literal
                // stays closed: the value A'1 gives Tag='A''1'. A null value gives Tag=''.
                string selectClause = "Tag" + "='" + value?.Replace("'", "''") + "'";
                PnPRow[] rowArray = tabTagRegistry.Select(selectClause);
                if (rowArray != null)
                {
                    if (rowArray.Length != 0)
                    {
                        // Only the first matching registry row is reported, even if several rows
                        // carry the same tag.
                        rowIdWithTag = (int)(rowArray[0])["RowId"];
                        return true;
                    }
                }
            }
            return false;
        }


        /// <summary>
        /// Maps each non-empty Tag in PnPTagRegistry to its registry row, with case-sensitive keys;
        /// a missing table gives an empty dictionary.
        /// </summary>
        public static Dictionary<string, PnPRow> GetObjectsRegistryTags(PnPDatabase pnpDb)
        {
            Dictionary<string, PnPRow> registryTags = new Dictionary<string, PnPRow>();
            if (pnpDb.Tables.Contains("PnPTagRegistry"))
            {
                PnPRow[] rowArray = pnpDb.Tables["PnPTagRegistry"].Select();
                foreach (PnPRow row in rowArray)
                {
                    string s = row["Tag"] as string;
                    if (!string.IsNullOrEmpty(s))
                    {
                        // Dictionary.Add throws ArgumentException on a repeated key, and nothing
                        // here catches it, so two registry rows with the same tag make the whole
                        // call throw.
                        registryTags.Add(s, row);
                    }
                }
            }
            return registryTags;
        }

        /// <summary>
        /// Decides the acquisition mode from the content of a property
        /// The list of excluded properties is stored in "AcquisitionProperties"
        /// If the property is a match then the acquisition mode is
        ///  Imported else Standard
        /// </summary>
        public static AcquisitionMode GetAcquisitionMode(PnPDatabase pnpDb, int rowId, string propertyName)
        {
            // A missing row, a missing column or a null value all yield Standard. For example,
            // "Size,Tag" with propertyName "tag" is Imported, and "Size" with "Siz" is Standard,
            // because only whole entries match.
            object value = GetObjectProperty(pnpDb, rowId, "AcquisitionProperties");
            if (value != null)
            {
                string acquisitionPropertiesValue = value.ToString();
                if (IsAcquisitionPropertyOverriden(propertyName, acquisitionPropertiesValue))
                {
                    return AcquisitionMode.Imported;
                }
            }
            return AcquisitionMode.Standard;
        }

        /// <summary>
        /// Adds propertyName to the row's AcquisitionProperties list for Imported and removes it
        /// for Standard, writing back only when something changes. Asking for a mode the property
        /// already has leaves the row untouched.
        /// </summary>
        public static void SetAcquisitionMode(PnPDatabase pnpDb, int rowId, string propertyName, AcquisitionMode acqMode)
        {
            // current content
            string prevPropValue = null;
            object propValue = GetObjectProperty(pnpDb, rowId, "AcquisitionProperties");
            if (propValue != null)
            {
                prevPropValue = propValue.ToString();
            }

            // The working copy starts from the stored text, which may be null; appending to null
            // in C# treats it as empty.
            string propValueStr = prevPropValue; // from this property list must either remove the propertyName or add it

            bool modifyProperty = false;

            bool isPropOverriden = IsAcquisitionPropertyOverriden(propertyName, prevPropValue);

            if (acqMode == AcquisitionMode.Imported)
            {
                if (!isPropOverriden) // add it
                {
                    if (!string.IsNullOrEmpty(propValueStr))
                    {
                        // A comma is added only when text already exists, so "Size" becomes
                        // "Size,Tag" and an empty list becomes "Tag".
                        propValueStr += ",";
                    }
                    propValueStr += propertyName;
                    modifyProperty = true;
                }
            }
            else if (acqMode == AcquisitionMode.Standard)
            {
                if (isPropOverriden) // it is in there => remove it
                {
                    if (!string.IsNullOrEmpty(propValueStr))
                    {
                        // Searches case-insensitively and deletes only hits that form a whole
                        // entry, bounded by the string start or a comma on the left and the string
                        // end or a comma on the right.
                        int offset = 0;
                        while (!string.IsNullOrEmpty(propValueStr))
                        {
                            if (offset >= propValueStr.Length)
                                break;

                            int index = propValueStr.IndexOf(propertyName, offset, StringComparison.InvariantCultureIgnoreCase);
                            if (index == -1)
                                break;

                            bool shouldDelete = false;
                            // Worked case for "Tags,Tag" when removing "Tag": the hit at 0 is
                            // followed by 's', so it is skipped and offset moves to 3. The hit at
                            // 5 follows a comma and ends the string, so it is removed.
                            if (index == 0 || (index > 0 && propValueStr[index - 1] == ','))
                            {
                                if ((index + propertyName.Length) == propValueStr.Length || (propValueStr[index + propertyName.Length] == ','))
                                {
                                    shouldDelete = true;
                                }
                            }

                            if (shouldDelete)
                            {
                                // Only the name's characters are removed and the neighbouring
                                // comma stays: "Size,Tag" becomes "Size,".
                                // IsAcquisitionPropertyOverriden skips empty entries, so the
                                // leftover comma doesn't create a match.
                                propValueStr = propValueStr.Remove(index, propertyName.Length);
                                // Remove shifts every later index, so the scan restarts from 0
                                // after each deletion. This also catches a name listed more than
                                // once.
                                offset = 0;
                            }
                            else
                            {
                                // After a partial hit, the scan resumes past it so the same
                                // position isn't found again.
                                offset = index + propertyName.Length;
                            }
                        }
                    }
                    // Marked for writing whenever the property was in the list, even if the scan
                    // deleted nothing.
                    modifyProperty = true;
                }
            }

            // modify property if changes occured
            if (modifyProperty)
            {
                // Goes through SetObjectProperty, which silently skips the write when the table
                // has no AcquisitionProperties column.
                SetObjectProperty(pnpDb, rowId, "AcquisitionProperties", propValueStr);
            }
        }

        public static PnPRow GetDrawingRow(PnPTable table, string dwgGuid)
        {
            // Same quoting as the tag lookup; returns the first row whose PnPDrawingGuid equals
            // the text, or null when none matches.
            string selectClause = "PnPDrawingGuid" + "='" + dwgGuid?.Replace("'", "''") + "'";
            PnPRow[] rowArray = table.Select(selectClause);
            if (rowArray != null)
            {
                if (rowArray.Length != 0)
                {
                    return rowArray[0];
                }
            }
            return null;
        }

        /// <summary>
        /// Splits on commas and compares each non-empty entry whole and case-insensitively, without
        /// trimming, so " Tag" with a leading space does not match "Tag". Null or empty list text
        /// is never a match.
        /// </summary>
        private static bool IsAcquisitionPropertyOverriden(string propertyName, string acquisitionPropertiesValue)
        {
            if (string.IsNullOrEmpty(acquisitionPropertiesValue))
            {
                return false;
            }
            bool retValue = false;
            string[] sTemp = acquisitionPropertiesValue.Split(',');
            foreach (string s in sTemp)
            {
                if (!string.IsNullOrEmpty(s))
                {
                    if (s.Equals(propertyName, StringComparison.InvariantCultureIgnoreCase))
                    {
                        retValue = true;
                        break;
                    }
                }
            }
            return retValue;
        }

        #endregion

        #region - LineType -
        /// <summary>
        /// get the lineTypeId of a LineType from the AutoCAD's linetype table
        /// </summary>
        /// <param name="lineTypeName">
        /// "ByLayer" ... acLineType = new LineType("ByLayer")
        /// "Continouse" ... acLineType = new LineType("Continouse")
        /// </param>
        public static ObjectId GetLineTypeId(string lineTypeName)
        {
            ObjectId lineTypeId = ObjectId.Null;
            // Resolving Database goes through CurrentDrawing, which opens a new empty document
            // when none is active.
            Database db = Database;
            using (OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                // The open-close transaction is only read from and is disposed without commit.
                lineTypeId = GetLineTypeId(db, tr, lineTypeName);
            }
            return lineTypeId;
        }

        /// <summary>
        /// get the lineTypeId of a LineType from the AutoCAD's linetype table
        /// </summary>
        /// <param name="lineTypeName">
        /// "ByLayer" ... acLineType = new LineType("ByLayer")
        /// "Continouse" ... acLineType = new LineType("Continouse")
        /// </param>
        public static ObjectId GetLineTypeId(Database db, Transaction tr, string lineTypeName)
        {
            // Returns ObjectId.Null when the name is not in the table; the table is opened
            // read-only.
            LinetypeTable ltt = (LinetypeTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForRead);
            if (ltt.Has(lineTypeName))
            {
                return ltt[lineTypeName];
            }
            return ObjectId.Null;
        }

        public static string GetLineTypeName(ObjectId lineTypeId)
        {
            return GetLineTypeName(Database, lineTypeId);
        }

        public static string GetLineTypeName(Database db, ObjectId lineTypeId)
        {
            // An invalid or null id returns null before any transaction is started.
            if (lineTypeId.IsValid)
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    LinetypeTable ltt = (LinetypeTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForRead);
                    // Has(id) confirms the id belongs to this linetype table before opening it, so
                    // the id of a layer or other object yields null instead of a failed cast.
                    if (ltt.Has(lineTypeId))
                    {
                        LinetypeTableRecord ltr = tr.GetObject(lineTypeId, OpenMode.ForRead) as LinetypeTableRecord;
                        if (ltr != null)
                        {
                            return ltr.Name;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Uses the caller's transaction and, unlike the two-argument overload, does not check
        /// IsValid first.
        /// </summary>
        public static string GetLineTypeName(Database db, Transaction tr, ObjectId lineTypeId)
        {
            LinetypeTable ltt = (LinetypeTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForRead);
            if (ltt.Has(lineTypeId))
            {
                LinetypeTableRecord ltr = tr.GetObject(lineTypeId, OpenMode.ForRead) as LinetypeTableRecord;
                if (ltr != null)
                {
                    return ltr.Name;
                }
            }
            return null;
        }

        public static bool HasLineTypeLoaded(ObjectId lineTypeId)
        {
            bool hasLTypeLoaded = false;
            Database db = Database;
            using (OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                hasLTypeLoaded = HasLineTypeLoaded(db, tr, lineTypeId);
            }
            return hasLTypeLoaded;
        }


        public static bool HasLineTypeLoaded(Database db, Transaction tr, ObjectId lineTypeId)
        {
            LinetypeTable ltt = (LinetypeTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForRead);
            // Checks membership by ObjectId, so it answers whether that exact record is in this
            // database's linetype table.
            return ltt.Has(lineTypeId);
        }

        public static bool HasLineTypeLoaded(string lineTypeKey)
        {
            bool hasLTypeLoaded = false;
            Database db = Database;
            using (OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                hasLTypeLoaded = HasLineTypeLoaded(db, tr, lineTypeKey);
            }
            return hasLTypeLoaded;
        }


        public static bool HasLineTypeLoaded(Database db, Transaction tr, string lineTypeKey)
        {
            LinetypeTable ltt = (LinetypeTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForRead);
            // Checks by name, which is how CheckLineTypeLoaded decides whether a file load is
            // needed.
            return ltt.Has(lineTypeKey);
        }

        public static List<ObjectId> GetLineTypeLoadedIds()
        {
            List<ObjectId> ltypeIds = null;
            Database db = Database;
            using (OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                // Copies the record ids into a list in table order, giving a snapshot that stays
                // usable after the transaction ends.
                ltypeIds = ((LinetypeTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForRead)).Cast<ObjectId>().ToList();
            }
            return ltypeIds;
        }

        public static List<string> GetLineTypeLoadedNames()
        {
            List<string> ltypeNames = null;
            // Repeats the CurrentDrawing rule inline: with no active document, a new empty one is
            // created before reading.
            Document drawing = AcApp.DocumentManager.MdiActiveDocument;
            if (drawing == null)
            {
                drawing = AcApp.DocumentManager.Add(string.Empty);
            }
            Database db = drawing.Database;
            using (OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                // Opens each linetype record read-only only to read its name; the list follows
                // table iteration order.
                ltypeNames = ((LinetypeTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForRead)).Cast<ObjectId>().Select(id => (LinetypeTableRecord)tr.GetObject(id, OpenMode.ForRead)).Select(lt => lt.Name).ToList();
            }
            return ltypeNames;
        }

        /// <summary>
        /// Returns true and the chosen id only when the dialog ends with OK and a non-null
        /// linetype. hasContentChanges is computed whether or not the dialog was confirmed, so
        /// callers learn if the linetype table changed while it was open.
        /// </summary>
        public static bool SelectLineType(ObjectId previousSelected, out ObjectId selected, out bool hasContentChanges)
        {
            bool retValue = false;
            selected = ObjectId.Null;
            using (CurrentDrawing.LockDocument())
            {
                // remember linetypes count
                List<ObjectId> lTypeIdsPre = GetLineTypeLoadedIds();

                // The dialog opens with the caller's previous choice preselected.
                LinetypeDialog d = new LinetypeDialog();
                d.Linetype = previousSelected;
                if (d.ShowDialog() == DialogResult.OK)
                {
                    if (d.Linetype != ObjectId.Null)
                    {
                        selected = d.Linetype;
                        retValue = true;
                    }
                }

                // check linetypes count
                List<ObjectId> lTypeIdsPost = GetLineTypeLoadedIds();
                // Before-and-after id snapshots are compared; CheckLineTypeLoaded and similar
                // callers rely only on the boolean, not on which ids changed.
                hasContentChanges = HasFreshLoadedOrRemovedLinetypes(lTypeIdsPre, lTypeIdsPost);
            }
            return retValue;
        }

        /// <summary>
        /// true if there are new linetypes or the linetypes from the first list that is to be removed
        /// </summary>
        private static bool HasFreshLoadedOrRemovedLinetypes(List<ObjectId> first, List<ObjectId> second)
        {
            bool retValue = false;
            // With no snapshot on either side there is nothing to compare, so no change is
            // reported.
            if ((first == null) && (second == null))
            {
                return false; // no info available = no change info shall be sent
            }

            // Only one snapshot missing is treated as a change.
            if (first == null)
            {
                return true;
            }

            if (second == null)
            {
                return true;
            }

            // A different count means a linetype was loaded or removed.
            if (first.Count != second.Count)
            {
                return true;
            }

            // With equal counts, any id from the first list that is missing from the second means
            // one linetype replaced another: {A, B} against {A, C} is true, while {A, B} against
            // {B, A} is false because order is ignored.
            foreach (ObjectId lTypeId in first)
            {
                if (second.Contains(lTypeId) == false)
                {
                    return true;
                }
            }
            return retValue;
        }

        public static bool CheckLineTypeLoaded(string sLineTypName, out bool isFreshLoaded)
        {
            // Runs the check against the active document's database.
            return CheckLineTypeLoaded(sLineTypName, Database, out isFreshLoaded);
        }

        public static bool CheckLineTypeLoaded(string sLineTypName, Database acCurDb, out bool isFreshLoaded)
        {
            bool result = false;
            isFreshLoaded = false;

            List<string> sFiles = new List<string>();
            // The files are tried in this order and the loop stops at the first success, so
            // acad.lin wins when both files define the name.
            sFiles.Add("acad.lin");
            sFiles.Add("acadiso.lin");

            foreach (string sFile in sFiles)
            {
                // isFreshLoaded ends up reflecting the attempt that stopped the loop, or the last
                // attempt when none succeeded.
                result = CheckLineTypeLoaded(sLineTypName, sFile, acCurDb, out isFreshLoaded);
                if (result)
                {
                    break;
                }
            }
            return result;
        }


        /// <summary>
        /// Checks the table first and touches the file only when the name is missing. After loading
        /// it re-checks, so the result reflects what the table actually holds, and isFreshLoaded is
        /// true only when this call made the linetype appear.
        /// </summary>
        private static bool CheckLineTypeLoaded(string sLineTypName, string fileName, Database acCurDb, out bool isFreshLoaded)
        {
            isFreshLoaded = false;
            bool result;
            using (OpenCloseTransaction tr = acCurDb.TransactionManager.StartOpenCloseTransaction())
                result = HasLineTypeLoaded(acCurDb, tr, sLineTypName);
            if (!result)
            {
                try
                {
                    // The document is locked around the load because it changes the drawing
                    // database.
                    using (CurrentDrawing.LockDocument())
                    {
                        acCurDb.LoadLineTypeFile(sLineTypName, fileName);
                    }
                    using (OpenCloseTransaction tr = acCurDb.TransactionManager.StartOpenCloseTransaction())
                        result = HasLineTypeLoaded(acCurDb, tr, sLineTypName);
                    isFreshLoaded = result;
                }
                catch (Exception)
                {
                }
            }
            return result;
        }
        #endregion

        #region - line styles -
        /// <summary>
        /// Reads line styles from the current project's P&amp;ID symbol-and-style drawing by
        /// walking the named objects dictionary through "Autodesk_PNP" and then "PNP_STYLES".
        /// Returns null, not an empty dictionary, when the path is missing, when no entry is a
        /// LineStyle, or when any exception occurs (logged).
        /// </summary>
        public static Dictionary<string, LineStyle> GetSLines(bool logToEditorWindow = false)
        {
            Dictionary<string, LineStyle> slines = null;
            #region try..
            try
            {
                // read & remember slines
                Database acDstDb = ProjectUtils.GetCurrentProjectPnIdPart().SymbolAndStyleDwg;
                using (OpenCloseTransaction acTrans = acDstDb.TransactionManager.StartOpenCloseTransaction())
                {
                    DBDictionary dbNOD = (DBDictionary)acTrans.GetObject(acDstDb.NamedObjectsDictionaryId, OpenMode.ForRead);
                    if (dbNOD.Contains("Autodesk_PNP"))
                    {
                        DBDictionary dbPnpIdStyles = (DBDictionary)acTrans.GetObject(dbNOD.GetAt("Autodesk_PNP"), OpenMode.ForRead);
                        if (dbPnpIdStyles.Contains("PNP_STYLES"))
                        {
                            DBDictionary dbPnpStyles = (DBDictionary)acTrans.GetObject(dbPnpIdStyles.GetAt("PNP_STYLES"), OpenMode.ForRead);
                            // all lines styles
                            if (dbPnpStyles != null)
                            {

                                // ALL
                                // all lines styles
                                foreach (DBDictionaryEntry dictionaryEntry in dbPnpStyles)
                                {
                                    string name = dictionaryEntry.Key;
                                    ObjectId id = dictionaryEntry.Value;
                                    // Entries that are not LineStyle objects are skipped by the
                                    // "as" cast below.
                                    object styleObject = acTrans.GetObject(id, OpenMode.ForRead);
                                    LineStyle slineStyle = styleObject as LineStyle;
                                    if (slineStyle != null)
                                    {
                                        if (logToEditorWindow)
                                        {
                                            // With logToEditorWindow set, each style is written
                                            // both to the log and to the command line.
                                            Log.Info($"SLine ... Name: \"{name}\", Description: \"{slineStyle.Description}\", is Multiline Type: {slineStyle.SlineType == SlineType.Multiline}), lineStyle: <{slineStyle}> ({slineStyle?.Id}) ");
                                            EditorHelper.WriteLine($"SLine ... Name: \"{name}\", Description: \"{slineStyle.Description}\", is Multiline Type: {slineStyle.SlineType == SlineType.Multiline}");
                                        }
                                        // Created lazily, which is why "found nothing" comes back
                                        // as null.
                                        if (slines == null) slines = new Dictionary<string, LineStyle>();
                                        slines[name] = slineStyle;
                                    }
                                }
                            }
                        }
                    }
                }

            }
            #endregion
            catch (Exception ex)
            {
                Log.Error(ex.Message, ex);
                return null;
            }
            return slines;
        }
        #endregion

        #region - layers -
        /// <summary>
        /// Returns the existing layer's id when the name is present. Otherwise it creates a layer
        /// with default properties when asked, or returns ObjectId.Null. A created layer persists
        /// only if the caller commits the transaction.
        /// </summary>
        public static ObjectId GetLayerId(Database db, Transaction tr, string layerName, bool createIfDoesntExist)
        {
            LayerTable layerTable = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            if (layerTable.Has(layerName))
            {
                return layerTable[layerName];
            }
            if (createIfDoesntExist)
            {
                LayerTableRecord ltr = new LayerTableRecord { Name = layerName };
                // The table was opened for read, so it must be upgraded to write before Add.
                layerTable.UpgradeOpen();
                layerTable.Add(ltr);
                // Registers the new record with the transaction so it is saved on commit and
                // discarded on abort.
                tr.AddNewlyCreatedDBObject(ltr, true);
                return ltr.ObjectId;
            }
            return ObjectId.Null;
        }

        public static string GetLayerName(Database db, Transaction tr, ObjectId layerId)
        {
            // Has(layerId) guards against ids that aren't layers of this database; such ids return
            // null.
            LayerTable layerTable = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            if (layerTable.Has(layerId))
            {
                LayerTableRecord ltr = tr.GetObject(layerId, OpenMode.ForRead) as LayerTableRecord;
                if (ltr != null)
                {
                    return ltr.Name;
                }
            }
            return null;
        }

        public static string GetLayerName(ObjectId layerId)
        {
            // Uses the database that owns the id rather than the active document.
            using (Transaction tr = layerId.Database.TransactionManager.StartTransaction())
            {
                LayerTable layerTable = (LayerTable)tr.GetObject(layerId.Database.LayerTableId, OpenMode.ForRead);
                if (layerTable.Has(layerId))
                {
                    LayerTableRecord ltr = tr.GetObject(layerId, OpenMode.ForRead) as LayerTableRecord;
                    if (ltr != null)
                    {
                        return ltr.Name;
                    }
                }
                return null;
            }
        }

        public static string GetObjectLayerName(ObjectId objectId)
        {
            using (Transaction tr = objectId.Database.TransactionManager.StartTransaction())
            {
                // Non-entity objects, such as table records, return null through the "as" cast.
                Entity entity = tr.GetObject(objectId, OpenMode.ForRead) as Entity;
                if (entity != null)
                {
                    return entity.Layer;
                }
                return null;
            }
        }

        public static string GetFirstLayerName(Database db)
        {
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // Returns the name of the first record in the table's iteration order. Because the
                // return happens inside the loop, the Commit below runs only when no record could
                // be read.
                LayerTable layerTable = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                if (layerTable != null)
                {
                    foreach (ObjectId layerTableId in layerTable)
                    {
                        LayerTableRecord layerTblRecord = tr.GetObject(layerTableId, OpenMode.ForRead) as LayerTableRecord;
                        if (layerTblRecord != null)
                        {
                            return layerTblRecord.Name;
                        }
                    }
                }
                tr.Commit();
            }
            return null;
        }
        #endregion

        #region - Material -
        public static ObjectId GetMaterialId(Database db, Transaction tr, string materialName)
        {
            // Looks up the material by its dictionary key and returns ObjectId.Null when absent.
            DBDictionary dbMaterial = (DBDictionary)tr.GetObject(db.MaterialDictionaryId, OpenMode.ForRead);
            if (dbMaterial.Contains(materialName))
            {
                return dbMaterial.GetAt(materialName);
            }
            return ObjectId.Null;
        }
        #endregion

        #region plotstyle
        public static ObjectId GetPlotStyleId(Database db, Transaction tr, string plotStyleName)
        {
            // Looks up the plot style in the drawing's plot style name dictionary; ObjectId.Null
            // when absent.
            DBDictionary dbPlotStyleNames = (DBDictionary)tr.GetObject(db.PlotStyleNameDictionaryId, OpenMode.ForRead);
            if (dbPlotStyleNames.Contains(plotStyleName))
            {
                return dbPlotStyleNames.GetAt(plotStyleName);
            }
            return ObjectId.Null;
        }
        #endregion

        #region - Drawings Document -
        /// <summary>
        /// Every helper without a Database parameter reaches the drawing through here. With no
        /// active document, a new document is added from an empty template name, so calling these
        /// helpers with nothing open opens a drawing.
        /// </summary>
        static Document CurrentDrawing
        {
            get
            {
                Document document = AcApp.DocumentManager.MdiActiveDocument;
                if (document == null)
                {
                    document = AcApp.DocumentManager.Add(string.Empty);
                }
                return document;
            }
        }

        static Database Database
        {
            get
            {
                // Re-evaluated on each access, so it follows whichever document is active at that
                // moment.
                return CurrentDrawing.Database;
            }
        }
        #endregion

        #region - multi edit -

        /// <summary>
        /// Starts the database transaction and then begins edits; the end method undoes these steps
        /// in reverse, EndEdits before CommitTransaction. The returned empty array is meant for the
        /// caller to fill with the ids of rows it edits and then pass to PnPDatabaseMultiEditEnd. A
        /// null database still yields an array but starts nothing.
        /// </summary>
        public static PnPRowIdArray PnPDatabaseMultiEditStart(PnPDatabase pnpDatabase)
        {
            if (pnpDatabase != null)
            {
                pnpDatabase.StartTransaction();
                pnpDatabase.BeginEdits();
            }
            return new PnPRowIdArray();
        }

        public static void PnPDatabaseMultiEditEnd(PnPDatabase pnpDatabase, PnPRowIdArray pnpRowIdArray)
        {
            if (pnpDatabase != null)
            {
                // A null or empty id array means nothing was recorded, so only the edit and
                // transaction are closed.
                bool hasAnyRows = (pnpRowIdArray != null) && (pnpRowIdArray.Count > 0);
                if (hasAnyRows)
                {
                    // prevent transmission table between client and server
                    FieldInfo fi = pnpDatabase.GetType().GetField("m_opStack", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (fi != null)
                    {
                        fi.SetValue(pnpDatabase, null);
                    }
                }

                pnpDatabase.EndEdits();

                // Commit follows EndEdits, mirroring the start order in reverse.
                pnpDatabase.CommitTransaction();

                if (hasAnyRows)
                {
                    // Changes are accepted only for the recorded row ids, and only after the
                    // commit.
                    pnpDatabase.AcceptChanges(pnpRowIdArray);
                }
            }
        }


        #endregion


    }
}
