namespace FenroNor.AcPlantCommon.Enums
{
    /// <summary>
    /// The tasks of the XML cache that a query asks for.
    /// </summary>
    public enum NPOTaskAction
    {
        /// <summary>Objects added in a drawing.</summary>
        Add,

        /// <summary>Objects copied in from another project (the "nponet" file).</summary>
        Copy
    }
}
