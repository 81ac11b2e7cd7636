namespace FenroNor.AcPlantCommon
{
    /// <summary>
    /// The user a not-placed object is created for; the caller hands it in and the library passes it on.
    /// </summary>
    public class User
    {
    }
}
