namespace FenroNor.AcPlantCommon
{
    /// <summary>
    /// What a class definition stands for.
    /// </summary>
    public enum ClassDefinitionType
    {
        /// <summary>A table of the project part's database.</summary>
        Table,

        /// <summary>A custom class of a tree view.</summary>
        Custom,

        /// <summary>A custom folder of a tree view.</summary>
        Folder
    }
}
