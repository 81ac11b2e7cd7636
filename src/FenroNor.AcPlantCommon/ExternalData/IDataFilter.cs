using System.Data;

namespace FenroNor.AcPlantCommon.ExternalData
{
    /// <summary>
    /// Selects the external rows that belong to a plant object.
    /// </summary>
    public interface IDataFilter
    {
        /// <summary>
        /// True when rows can only be selected once every linked value of the object is present.
        /// </summary>
        bool RequiresAllLinkedValues { get; }

        /// <summary>
        /// The flag is passed on each call, apart from RequiresAllLinkedValues, so a caller can ask
        /// either way.
        /// </summary>
        DataRow[] SelectRows(DataTable table, IPropertyAccessor obj, bool allLinkedValuesMustBePresent);
    }
}
