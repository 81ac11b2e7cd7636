/*
 * Reads Plant symbol styles from a drawing's named objects dictionary, either tracing their symbol
 * paths and block names to the log or turning them into PIDStyleDefinition objects. Both readers
 * walk the same chain: the named objects dictionary, then its "Autodesk_PNP" entry, then the
 * sub-dictionary whose key GetDictionaryName gives for the symbol style type. Both keep only Style
 * entries with a non-empty SymbolName. Each reader opens and commits its own transaction on the
 * database it is given.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using StyleType = FenroNor.BelvoVia.StyleType;

namespace FenroNor.AcPlant
{
    using System.Collections.Generic;
    using FenroNor.PlantToolLogger;
    using FenroNor.AcPlantCommon.StyleDefinition;
    using Autodesk.AutoCAD.DatabaseServices;
    using Autodesk.ProcessPower.Styles;

    using Exception = System.Exception;

    public static class StyleDefinitionUtils
    {
        /// <summary>
        /// Resolves the logger through LogHelper on every access instead of keeping it in a field.
        /// </summary>
        private static log4net.ILog Log
        {
            get
            {
                return LogHelper.Log();
            }
        }

        /// <summary>
        /// Writes the symbol path and block name of every symbol style
        /// defined in this drawing to the log
        /// </summary>
        /// <param name="db">The database to search</param>
        public static void TraceSymbols(Autodesk.AutoCAD.DatabaseServices.Database db)
        {
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
                var puiDictionary = (DBDictionary)tr.GetObject(nod.GetAt("Autodesk_PNP"),
                    OpenMode.ForRead);
                var dictName = GetDictionaryName(StyleType.Symbol);
                foreach (DBDictionaryEntry dictItem in
                    (DBDictionary)tr.GetObject(puiDictionary.GetAt(dictName), OpenMode.ForRead))
                {
                    // Entries that are not Style objects come back null from the as-cast and are
                    // skipped by the check below.
                    var newStyle = tr.GetObject(dictItem.Value, OpenMode.ForRead, false) as Style;
                    if (newStyle != null && (!string.IsNullOrEmpty(newStyle.SymbolName)))
                    {
                        // A failure on one style is logged and the loop goes on to the next entry,
                        // so one broken style does not stop the trace.
                        try
                        {
                            Log.Debug($" SymbolPath:{newStyle.SymbolPath}");
                            // The style's BlockTableRecord id is opened as a plain object; if it
                            // is not a block table record, the log shows NULL instead of a block
                            // name.
                            if (tr.GetObject(newStyle.BlockTableRecord, OpenMode.ForRead, false) is BlockTableRecord btr)
                            {
                                Log.Debug($" BlockTableRecord:{btr.Name}");
                            }
                            else
                            {
                                Log.Debug($" BlockTableRecord: NULL");
                            }
                        }
                        catch (Exception ex1)
                        {
                            Log.Error(ex1);
                        }
                    }
                }
                tr.Commit();
            }
        }

        /// <summary>
        /// Get all of the drawing defined symbol style definition names
        /// defined in this drawing
        /// </summary>
        /// <param name="db">The database to search</param>
        /// <returns>List of style names defined in the drawing</returns>
        public static List<PIDStyleDefinition> GetStyleDefinitions(Autodesk.AutoCAD.DatabaseServices.Database db)
        {
            // Stays null until the first matching style is found, so a drawing with no qualifying
            // symbol styles returns null rather than an empty list, and callers must check for
            // null.
            List<PIDStyleDefinition> styles = null;

            using (var tr = db.TransactionManager.StartTransaction())
            {
                var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
                var puiDictionary = (DBDictionary)tr.GetObject(nod.GetAt("Autodesk_PNP"),
                    OpenMode.ForRead);
                var dictName = GetDictionaryName(StyleType.Symbol);
                foreach (DBDictionaryEntry dictItem in
                    (DBDictionary)tr.GetObject(puiDictionary.GetAt(dictName), OpenMode.ForRead))
                {
                    var newStyle = tr.GetObject(dictItem.Value, OpenMode.ForRead, false) as Style;
                    if (newStyle != null && (!string.IsNullOrEmpty(newStyle.SymbolName)))
                    {
                        // Each definition is built from the style's class name, style name and
                        // symbol name, in that order.
                        PIDStyleDefinition style = new PIDStyleDefinition(newStyle.ClassName, newStyle.Name, newStyle.SymbolName);
                        if (styles == null)
                        {
                            styles = new List<PIDStyleDefinition>();
                        }
                        styles.Add(style);
                    }
                }
                tr.Commit();
            }
            return styles;
        }
        /// <summary>
        /// Gives the key of a style type's sub-dictionary under "Autodesk_PNP". Any type other than
        /// Symbol or Annotation falls through to an empty string.
        /// </summary>
        public static string GetDictionaryName(StyleType type)
        {
            switch (type)
            {
                case StyleType.Symbol:
                    return "PNP_STYLES";
                case StyleType.Annotation:
                    return "PNP_ANNOTATIONSTYLES";
            }
            return string.Empty;
        }

    }
}
