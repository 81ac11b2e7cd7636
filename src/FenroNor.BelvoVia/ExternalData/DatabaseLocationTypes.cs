/*
 * Names the data, log and backup database locations, hidden from editor member lists.
 */
using System.ComponentModel;
using FenroNor.PlantToolsCommon.ExternalData;

namespace FenroNor.BelvoVia.ExternalData
{
    [EditorBrowsable(EditorBrowsableState.Never)]
    public enum DatabaseLocationTypes
    {
        Data,
        Log,
        Backup
    }
}
