/*
 * Abstract base for data views whose result comes from one parameterless GetDataTable that
 * subclasses implement; the constructor passes all four arguments unchanged to DataView.
 */
namespace FenroNor.AcPlant.DataViews
{
	using log4net;

	using FenroNor.AcPlantCommon;
	using FenroNor.AcPlantCommon.ACP;
	using FenroNor.AcPlantCommon.Enums;
	using FenroNor.PlantToolsCommon;

    public abstract class SimpleDataView : DataView
	{
		private static ILog Log
		{
			get { return PlantToolLogger.LogHelper.Log(); }
		}

		protected SimpleDataView(IDatabase database, bool readOnlyMode, DataViewObjectType dataViewObjectTypeFlag, INPOUtils npoxUtils)
			: base(database, readOnlyMode, dataViewObjectTypeFlag, npoxUtils) 
		{}

		public abstract PelberaDataTable GetDataTable();
	}
}
