namespace FenroNor.AcPlantCommon
{
    /// <summary>
    /// A rule of a project part that acquires a class property's value from related data.
    /// </summary>
    public interface IAcquisitionRule
    {
        /// <summary>The class the rule belongs to.</summary>
        string ClassName { get; }

        /// <summary>The property (column) the rule fills.</summary>
        string ColumnName { get; }
    }
}
