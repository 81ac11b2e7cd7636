/*
 * Relays AutoCAD Plant notifications to subscribers through static events, and adds special
 * property columns to a Plant data table. Each Raise method checks its input and then invokes the
 * matching event with a null sender. Adding and removing files share one event and differ only in
 * the flag passed to FilesInMiscEventArgs: false to add, true to remove. CreateSpecialColumn adds
 * a column to the given table and sets its attributes by column name. Unknown names fall back to a
 * read-only string column and a logged warning. The only state the class keeps is the events'
 * subscriber lists.
 */
using DevProcessPower = Autodesk.ProcessPower.DataObjects;
using FenroNor.PlantToolLogger;
using log4net;
using FenroNor.PlantToolResources.Resources;
using FenroNor.AcPlant.Project;
using FenroNor.BelvoVia.Project;


namespace FenroNor.AcPlant;
/// <summary>
/// AcPlant dotnet static class
/// </summary>
public static class AcPlant
{
    /// <summary>
    /// LogHelper.Log() runs on every access, and the result may be null, so callers use the
    /// null-conditional operator.
    /// </summary>
    private static ILog? Log => LogHelper.Log();

    #region AutoCAD PT events

    /// <summary>
    /// 
    /// PETGuid event handler
    /// 
    /// </summary>
    public delegate void PETGuidEventHandler(object sender, PETGuidEventArgs param);

    /// <summary>
    /// 
    /// Notification from AutoCAD on PETGuid event
    /// 
    /// </summary>
    public static event PETGuidEventHandler? PETGuidEvent;

    /// <summary>
    ///
    /// runs PETGuidevent
    /// 
    /// </summary>
    public static void RaisePETGuidEvent(PETGuidEventArgs param)
    {
        // A null argument is dropped silently rather than passed to subscribers.
        if (param != null)
        {
            // The sender is null because the class is static and has no instance to pass; with no
            // subscribers the call does nothing.
            PETGuidEvent?.Invoke(null, param);
        }
    }

    /// <summary>
    ///
    /// FilesInMisceventhandler
    /// 
    /// </summary>
    public delegate void FilesInMiscEventHandler(object sender, FilesInMiscEventArgs param);

    /// <summary>
    /// 
    /// Notification from AutoCAD on FilesInMisc event
    /// 
    /// </summary>
    public static event FilesInMiscEventHandler? FilesInMiscEvent;

    /// <summary>
    ///
    /// RaiseAddFilesInMiscEvent
    /// 
    /// </summary>
    public static void RaiseAddFilesInMiscEvent(string fileName)
    {
        // Null, empty and whitespace-only names raise no event.
        if (!string.IsNullOrWhiteSpace(fileName))
        {
            FilesInMiscEvent?.Invoke(null, new FilesInMiscEventArgs(fileName, false));
        }
    }

    /// <summary>
    ///
    /// RaiseAddFilesInMiscEvent overload for list of filenames
    /// 
    /// </summary>
    public static void RaiseAddFilesInMiscEvent(List<string> fileNames)
    {
        // A null or empty list raises no event; entries inside a non-empty list are not checked.
        if (fileNames != null && fileNames.Count > 0)
        {
            FilesInMiscEvent?.Invoke(null, new FilesInMiscEventArgs(fileNames, false));
        }
    }

    /// <summary>
    ///
    /// RaiseRemoveFilesFromMiscEvent
    /// 
    /// </summary>
    public static void RaiseRemoveFilesFromMiscEvent(string? fileName)
    {
        // Same checks as the add overload; the true flag marks the event as a removal.
        if (!string.IsNullOrWhiteSpace(fileName))
        {
            FilesInMiscEvent?.Invoke(null, new FilesInMiscEventArgs(fileName, true));
        }
    }

    /// <summary>
    ///
    /// RaiseRemoveFilesFromMiscEvent overload for list of filenames
    /// 
    /// </summary>
    public static void RaiseRemoveFilesFromMiscEvent(List<string>? fileNames)
    {
        // A null or empty list raises no event.
        if (fileNames != null && fileNames.Count > 0)
        {
            FilesInMiscEvent?.Invoke(null, new FilesInMiscEventArgs(fileNames, true));
        }
    }

    #endregion

    /// <summary>
    ///
    /// CreateSpecialColumn
    /// 
    /// </summary>
    public static DevProcessPower.PnPColumn CreateSpecialColumn(DevProcessPower.PnPTable classPnpTable, string columnName)
    {
        DevProcessPower.PnPColumn? pnpColumn = null;
        // The match is exact and case-sensitive, so any other spelling falls through to the
        // default branch.
        switch (columnName)
        {
            case "PT_ObjectType":
                // Gives a string column of length 25 whose display name comes from the resource
                // text.
                pnpColumn = new DevProcessPower.PnPColumn(columnName, typeof(string), 25);
                // Attributes are set by column name, so the column is added to the table first.
                classPnpTable.Columns.Add(pnpColumn);
                classPnpTable.SetColumnAttribute(columnName, "DISPLAYNAME", PlantToolsResources.PT_ObjectTypeProperty_DisplayText);
                classPnpTable.SetColumnAttribute(columnName, "ISHIDDEN", "TRUE");
                classPnpTable.SetColumnAttribute(columnName, "ISREADONLY", "TRUE");
                classPnpTable.SetColumnAttribute(columnName, "ISREMOVABLE", "FALSE");
                classPnpTable.SetColumnAttribute(columnName, "ISNEWCREATION", "TRUE");
                classPnpTable.SetColumnAttribute(columnName, "TYPE", "PnPStringType");
                break;
            case "PSD_IsSegmentBreaker":
                // Gives a boolean column of length 10, hidden, read-only and not removable.
                pnpColumn = new DevProcessPower.PnPColumn(columnName, typeof(bool), 10);
                classPnpTable.Columns.Add(pnpColumn);
                classPnpTable.SetColumnAttribute(columnName, "DESCRIPTION", "System property which can not be removed");
                classPnpTable.SetColumnAttribute(columnName, "DISPLAYNAME", columnName);
                classPnpTable.SetColumnAttribute(columnName, "ISHIDDEN", "TRUE");
                classPnpTable.SetColumnAttribute(columnName, "ISREADONLY", "TRUE");
                classPnpTable.SetColumnAttribute(columnName, "ISREMOVABLE", "FALSE");
                classPnpTable.SetColumnAttribute(columnName, "ISNEWCREATION", "TRUE");
                classPnpTable.SetColumnAttribute(columnName, "TYPE", "PnPBooleanType");
                break;
            default:
                // The default column is a 255-length string that stays visible; no ISHIDDEN or
                // ISREMOVABLE attribute is set.
                pnpColumn = new DevProcessPower.PnPColumn(columnName, typeof(string), 255);
                classPnpTable.Columns.Add(pnpColumn);
                classPnpTable.SetColumnAttribute(columnName, "DISPLAYNAME", columnName);
                classPnpTable.SetColumnAttribute(columnName, "ISREADONLY", "TRUE");
                classPnpTable.SetColumnAttribute(columnName, "ISNEWCREATION", "TRUE");
                classPnpTable.SetColumnAttribute(columnName, "TYPE", "PnPStringType");
                Log?.Warn("Special column definition <" + columnName + "> not found. Column added with default properties");
                break;
        }

        // Every branch assigns a column, so the result is never null.
        return pnpColumn;
    }
}
