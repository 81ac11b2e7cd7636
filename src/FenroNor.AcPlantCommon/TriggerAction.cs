namespace FenroNor.AcPlantCommon
{
    /// <summary>
    /// The database change that fires a trigger.
    /// </summary>
    public enum TriggerAction
    {
        /// <summary>
        /// New is the default (0).
        /// </summary>
        New,
        Delete,
        Update
    }
}
