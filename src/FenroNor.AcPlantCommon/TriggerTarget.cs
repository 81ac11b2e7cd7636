namespace FenroNor.AcPlantCommon
{
    /// <summary>
    /// The object whose rule a trigger runs.
    /// </summary>
    public enum TriggerTarget
    {
        /// <summary>The related objects.</summary>
        Related,

        /// <summary>The changed object itself.</summary>
        Self,

        /// <summary>The rule's own objects.</summary>
        Rule
    }
}
