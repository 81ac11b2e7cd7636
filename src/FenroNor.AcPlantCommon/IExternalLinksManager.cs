using FenroNor.PlantToolsCommon.DataObjects;

namespace FenroNor.AcPlantCommon
{
    /// <summary>
    /// Links classes of a project part's database to external data (XDb extension links): the manager that
    /// <c>PlantDatabase.ExternalLinksManager</c> hands out.
    /// </summary>
    public interface IExternalLinksManager
    {
        /// <summary>The project's XDb configuration file.</summary>
        string XdbConfigFilePath { get; }

        /// <summary>
        /// Links are identified by name: Remove, Refresh and IsExternalExtensionLinkDefined take
        /// the name a link was added under.
        /// </summary>
        void AddExternalExtensionLink(ExtensionLinkInfo linkInfo);

        void RemoveExternalExtensionLink(string name);

        void RefreshExternalExtensionLink(string name);

        /// <summary>
        /// IsExtensionColumnReadOnly returns null for an unlinked column, so do not read null as
        /// false.
        /// </summary>
        bool IsExternalExtensionLinkDefined(string name);

        /// <summary>The extension column is read-only (its link writes nothing back); null when no link defines it.</summary>
        bool? IsExtensionColumnReadOnly(string className, string columnName);

        /// <summary>Sets the value of an extension column of a not-placed object.</summary>
        void SetNewValue(PlantObjectId objId, string propertyName, object value);
    }
}
