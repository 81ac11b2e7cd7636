namespace FenroNor.AcPlantCommon
{
    /// <summary>
    /// Why a categorized property cannot be edited.
    /// </summary>
    public enum ReadOnlyReason
    {
        /// <summary>
        /// The default (0): no reason given.
        /// </summary>
        None,

        /// <summary>The property is kept by the host itself (e.g. a drawing's path or name).</summary>
        NativeProperty
    }
}
