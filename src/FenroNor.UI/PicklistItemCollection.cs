using System.Collections.ObjectModel;

namespace FenroNor.UI
{
    /// <summary>
    /// The values of a pick list, offered to the user for a column.
    /// </summary>
    public class PicklistItemCollection : Collection<PicklistItem>
    {
        /// <summary>The user may also type a value that is not in the list (a "Regular" pick list).</summary>
        public bool AcceptNewValues { get; set; }
    }
}
