namespace FenroNor.AcPlantCommon
{
    /// <summary>
    /// A category of drawing or project properties: its name and its display name.
    /// </summary>
    public class Category
    {
        /// <summary>
        /// Both names are stored as given; null is not rejected.
        /// </summary>
        public Category(string name, string displayName)
        {
            Name = name;
            DisplayName = displayName;
        }

        public string Name { get; }

        public string DisplayName { get; }
    }
}
