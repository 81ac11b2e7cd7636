namespace FenroNor.PlantToolsCommon
{
    /// <summary>
    /// The messages <see cref="GenericDialog"/> shows, by their number in the PlantTools' message list.
    /// </summary>
    public enum GenericDialogAnswer
    {
        /// <summary>An information (a message with an OK button).</summary>
        PlantToolsCommonMsg175 = 175,

        /// <summary>An error (a message with an OK button).</summary>
        PlantToolsCommonMsg176 = 176
    }
}
