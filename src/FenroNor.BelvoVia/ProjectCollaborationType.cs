/*
 * Project collaboration kinds, converted through EnumDescriptionConverter and hidden from editor
 * member lists.
 */
using System.ComponentModel;

namespace FenroNor.BelvoVia
{
    [TypeConverter(typeof(EnumDescriptionConverter))]
    [EditorBrowsable(EditorBrowsableState.Never)]
    public enum ProjectCollaborationType
    {
        Regular,
        Cloud,
        Vault
    }
}
