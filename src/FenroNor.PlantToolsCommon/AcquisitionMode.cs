namespace FenroNor.PlantToolsCommon
{
    /// <summary>
    /// How a property of an object gets its value under the project part's acquisition rules.
    /// </summary>
    public enum AcquisitionMode
    {
        /// <summary>Not read yet.</summary>
        Unknown,

        /// <summary>The property is not an acquisition property.</summary>
        NotApplicable,

        /// <summary>The value is acquired by the rule.</summary>
        Standard,

        /// <summary>The value was set by hand (imported) and is not acquired.</summary>
        Imported
    }
}
