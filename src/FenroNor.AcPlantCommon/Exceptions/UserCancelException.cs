using System;

namespace FenroNor.AcPlantCommon.Exceptions
{
    /// <summary>
    /// The user cancelled (e.g. the sign-in of a project).
    /// </summary>
    public class UserCancelException : Exception
    {
        /// <summary>
        /// The message is fixed, so tell a cancel apart by the exception type, not its text.
        /// </summary>
        public UserCancelException()
            : base("Cancelled by the user.")
        {
        }
    }
}
