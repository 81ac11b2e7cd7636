namespace FenroNor.AcPlantCommon.Tag
{
    /// <summary>
    /// Whether a project part's tags can be edited, and why not: the tag formats file and the formats its classes name.
    /// </summary>
    public class TagEditingStatus
    {
        public enum Status
        {
            /// <summary>The tag formats are loaded: tags (and their sequences) can be edited.</summary>
            Ready,
            /// <summary>
            /// Same value as Ready. Either name stands for it, and Ready is the default (0).
            /// </summary>
            CanModifyTagSequence = Ready,
            EditingDisabled,
            TagFormatsAreMissing,
            TagFormatFileLoadFailed,
            TagFormatFileMissing,
            TagFormatTableDefinitionError
        }

        /// <param name="status">The status.</param>
        /// <param name="className">The class whose tag format is missing (for <see cref="Status.TagFormatsAreMissing"/>).</param>
        /// <param name="missingTagFormat">The tag format it names.</param>
        public TagEditingStatus(Status status, string className, string missingTagFormat)
        {
            EditingStatus = status;
            ClassName = className;
            MissingTagFormat = missingTagFormat;
        }

        public Status EditingStatus { get; }

        public string ClassName { get; }

        public string MissingTagFormat { get; }
    }
}
