/*
 * Declares the internal Category and the public StyleType enums, both hidden from editor member
 * lists; Category defaults to ClassOrProperty.
 */
using System.ComponentModel;

namespace FenroNor.BelvoVia
{
    [EditorBrowsable(EditorBrowsableState.Never)]
    internal enum Category
    {
        ClassOrProperty,
        Report,
        ProjectProperty,
        ProjectCategory,
        DrawingProperty,
        P3DClassOrProperty
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    public enum StyleType
    {
        Symbol,
        Annotation
    }
}
