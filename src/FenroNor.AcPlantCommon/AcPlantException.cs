/*
 * An exception that carries an ErrorType beside its message and optional inner exception; every
 * constructor chains into the four-argument one.
 */
using System;
using FenroNor.PlantToolsCommon;

namespace FenroNor.AcPlantCommon
{
    /// <summary>
    /// A failure of the library, with the kind of error it is.
    /// </summary>
    public class AcPlantException : Exception
    {
        /// <summary>
        /// The constructors without an error type record ErrorType.GeneralError.
        /// </summary>
        public AcPlantException(string message)
            : this(ErrorType.GeneralError, message, null)
        {
        }

        public AcPlantException(string message, Exception innerException)
            : this(ErrorType.GeneralError, message, innerException)
        {
        }

        public AcPlantException(ErrorType errorType, string message)
            : this(errorType, message, null)
        {
        }

        public AcPlantException(ErrorType errorType, string message, Exception innerException)
            : base(message, innerException)
        {
            ErrorType = errorType;
        }

        /// <summary>
        /// Set only by the constructor and never changed afterwards.
        /// </summary>
        public ErrorType ErrorType { get; }
    }
}
