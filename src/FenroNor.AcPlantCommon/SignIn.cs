namespace FenroNor.AcPlantCommon
{
    /// <summary>
    /// Asks the user for a project database's credentials; the calling tool hands an implementation in.
    /// </summary>
    public interface SignIn
    {
        /// <summary>
        /// Asks for the user name and password of the project (given ones prefilled); false when the user cancels.
        /// </summary>
        bool Do(string projectName, ref string user, ref string password);
    }
}
