namespace FenroNor.UI
{
    /// <summary>
    /// A value of a pick list and its description.
    /// </summary>
    public class PicklistItem
    {
        public PicklistItem(string value, string description)
        {
            Value = value;
            Description = description;
        }

        public string Value { get; }

        public string Description { get; }
    }
}
