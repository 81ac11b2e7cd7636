namespace FenroNor.AcPlantCommon.ACP
{
    /// <summary>
    /// A not-placed object of the caller's XML cache and the drawing its task belongs to.
    /// </summary>
    public class NPOTransferClass
    {
        public PlantObjectId PlantObjectId { get; set; }

        public string DrawingNumber { get; set; }

        public string DrawingName { get; set; }
    }
}
