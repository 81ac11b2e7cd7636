using System;

namespace FenroNor.AcPlantCommon
{
    /// <summary>
    /// A transaction of a DB processor: committed by <see cref="Commit"/>, rolled back when disposed uncommitted.
    /// </summary>
    public interface IDBTransactionScope : IDisposable
    {
        /// <summary>
        /// Nothing the scope did is kept unless this runs before Dispose.
        /// </summary>
        void Commit();
    }
}
