using System.Collections.Generic;

namespace FenroNor.AcPlantCommon
{
    /// <summary>
    /// The acquisition rules of a project part and the triggers that run them.
    /// </summary>
    public class ProjectPartRules
    {
        /// <summary>
        /// Keeps the caller's lists themselves, so later changes to them show through.
        /// </summary>
        public ProjectPartRules(List<IAcquisitionRule> acquisitionRules, List<ITrigger> triggers)
        {
            AcquisitionRules = acquisitionRules;
            Triggers = triggers;
        }

        public IEnumerable<IAcquisitionRule> AcquisitionRules { get; }

        public IEnumerable<ITrigger> Triggers { get; }
    }
}
