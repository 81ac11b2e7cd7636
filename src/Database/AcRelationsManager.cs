namespace FenroNor.AcPlant.Database
{
	using FenroNor.AcPlant.ACP;
	using AcPlantCommon;

	using Autodesk.ProcessPower.DataObjects;

	/// <summary>
	/// Every GetObjectType overload returns SmartObject, whatever the row or id, so objects typed
	/// through this manager are never treated as not placed.
	/// </summary>
	internal class AcRelationsManager : RelationsManager
	{
		internal AcRelationsManager(ACPDatabase acpDatabase, bool useCache)
			: base(acpDatabase, useCache)
		{

		}

		internal AcRelationsManager(PnPDatabase pnpDatabase, bool useCache)
			: base(pnpDatabase, useCache)
		{

		}
		
		// Plant3D only has SmartObjects.
		public override PlantObjectType GetObjectType(int rowId)
		{
			return PlantObjectType.SmartObject;
		}

		// Plant3D only has SmartObjects.
		public override PlantObjectType GetObjectType(long rowId)
		{
			return PlantObjectType.SmartObject;
		}

		// this is a duplication, but overloading statements are not polymorphic
		public override PlantObjectType GetObjectType(PnPRow row)
		{
			return PlantObjectType.SmartObject;
		}
	}
}
