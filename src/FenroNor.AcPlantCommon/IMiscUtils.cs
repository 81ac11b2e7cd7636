namespace FenroNor.AcPlantCommon
{
    /// <summary>
    /// Keeps the project's misc files and folders registered in its database, and moves the PlantTools settings files
    /// into PlantTools.zip.
    /// </summary>
    public interface IMiscUtils
    {
        void AddFile(string filePath);

        void RemoveFile(string filePath);

        bool ExistsInMisc(string filePath);

        /// <summary>
        /// Takes no arguments, so the zip's place and which files move are up to the
        /// implementation.
        /// </summary>
        void MigrateToZip();
    }
}
