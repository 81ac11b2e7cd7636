using System;

namespace FenroNor.AcPlantDwg.Plant
{
    /// <summary>
    /// A project part's database schema changed (classes or properties were added or removed).
    /// </summary>
    public class SchemaChangedEventArgs : EventArgs
    {
    }
}
