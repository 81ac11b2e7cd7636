/*
 * Bundles an external database reference with its sync mode and write-back flag, all set by the
 * constructor.
 */
using Autodesk.ProcessPower.DataObjects;
using FenroNor.AcPlantCommon.Enums;

namespace FenroNor.AcPlant.Database
{
	public class XDbReferenceInfo
	{
		public XDbReferenceInfo(
			PnPXDbReference reference,
			SyncMode syncMode,
			bool writeBackOption)
		{
			Reference = reference;
			SyncMode = syncMode;
			WriteBackOption = writeBackOption;
		}

		public PnPXDbReference Reference { get; private set; }
		public SyncMode SyncMode { get; private set; }
		public bool WriteBackOption { get; private set; }

		public override string ToString()
		{
			// A null Reference prints as empty angle brackets.
			return $"{base.ToString()}: <{Reference?.Name}>, <{SyncMode}>, <{WriteBackOption}>";
		}
	}
}
