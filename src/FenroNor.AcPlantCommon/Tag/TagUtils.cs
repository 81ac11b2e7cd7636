namespace FenroNor.AcPlantCommon.Tag
{
    /// <summary>
    /// Tag value helpers.
    /// </summary>
    public static class TagUtils
    {
        /// <summary>The placeholder of a tag part (e.g. a sequence number) that is not filled yet.</summary>
        private const char MissingPart = '?';

        /// <summary>
        /// A tag is complete when it is not empty and all its parts are filled (it holds no '?').
        /// </summary>
        public static bool IsComplete(string tag)
        {
            // Blank text counts as incomplete as well.
            return !string.IsNullOrWhiteSpace(tag) && tag.IndexOf(MissingPart) < 0;
        }

        /// <summary>
        /// The tag registry's value for a nozzle: a nozzle's tag is unique only on its owner, so the value is qualified by
        /// the owner's row id ("&lt;ownerRowId&gt;:&lt;tag&gt;").
        /// </summary>
        public static string AssembleNozzleTag(string tag, PlantObjectId ownerId)
        {
            // E.g. tag "N1" on owner row 42 gives "42:N1"; PlantObjectId.Null gives "-1:N1".
            return ownerId.RowId + ":" + tag;
        }
    }
}
