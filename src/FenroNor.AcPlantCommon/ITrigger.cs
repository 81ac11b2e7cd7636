namespace FenroNor.AcPlantCommon
{
    /// <summary>
    /// A trigger of a project part: the database change that re-runs an acquisition rule. The library only passes
    /// triggers on (see <see cref="ProjectPartRules"/>).
    /// </summary>
    public interface ITrigger
    {
    }
}
