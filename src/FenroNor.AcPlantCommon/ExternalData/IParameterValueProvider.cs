namespace FenroNor.AcPlantCommon.ExternalData
{
    /// <summary>
    /// Gives the value of a named parameter of an external data query.
    /// </summary>
    public interface IParameterValueProvider
    {
        /// <summary>
        /// The result is untyped; the caller converts it to what the query needs.
        /// </summary>
        object GetParameterValue(string parameterName);
    }
}
