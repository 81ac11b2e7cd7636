using System;

namespace FenroNor.AcPlantCommon
{
    /// <summary>
    /// A setting that fails validation (e.g. an external link whose columns or tables are wrong).
    /// </summary>
    public class ValidationException : Exception
    {
        /// <summary>
        /// Carries only a message, with no inner exception.
        /// </summary>
        public ValidationException(string message)
            : base(message)
        {
        }
    }
}
