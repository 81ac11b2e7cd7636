/*
 * Shows a flat list of reports: one root node with one child per ReportInfo, each child holding
 * the data table from running that report's query file against the project database. Only placed
 * smart-object ids feed the filter, and with IncludePOs off there is no root, no children and no
 * table. PrepareDataTable(ReportInfo) loads the query definition from the file, limits it to any
 * filtered ids, and disposes the intermediate view after reading it. GetNodeRowIds returns null
 * and RefreshChildNodes does nothing.
 */
namespace FenroNor.AcPlant.DataViews
{
	using System;
	using System.Collections.Generic;
	using System.Collections.ObjectModel;
	using System.IO;

	using Autodesk.ProcessPower.DataObjects;
	using Autodesk.ProcessPower.ProjectManager;

	using FenroNor.AcPlant;
	using FenroNor.AcPlantCommon;
	using FenroNor.AcPlantCommon.ACP;
	using FenroNor.AcPlantCommon.Enums;
	using FenroNor.PlantToolResources.Resources;
	using FenroNor.PlantToolsCommon;
	using log4net;

	public class ProjectReportsDataView : HierarchicalDataView
	{
		#region Members

		private ReportNodeView _rootNode;
		/// <summary>
		/// Required non-null by the constructor and kept by reference; GetChildNodes reads it on
		/// every call.
		/// </summary>
		private readonly Collection<ReportInfo> _reports;

		private static ILog Log
		{
			get { return PlantToolLogger.LogHelper.Log(); }
		}

		#endregion

		#region Constructors

		public ProjectReportsDataView(
			IDatabase database, 
			bool readOnlyMode, 
			Collection<ReportInfo> reports, 
			DataViewObjectType dataViewObjectType,
			INPOUtils npoxUtils)
			: this(database, readOnlyMode, reports, null, dataViewObjectType, npoxUtils) 
		{}

		public ProjectReportsDataView(
			IDatabase database, 
			bool readOnlyMode,
			Collection<ReportInfo> reports, 
			List<PlantObjectId> filteredObjectIds, 
			DataViewObjectType dataViewObjectType,
			INPOUtils npoxUtils)
			: base(database, readOnlyMode, filteredObjectIds, dataViewObjectType, npoxUtils)
		{
			if (reports == null)
				throw new ArgumentNullException("reports");

			_reports = reports;
		}

		#endregion

		#region Public methodes

		public override NodeView GetRootNode()
		{
			// With placed objects excluded there is no root.
			if (!IncludePOs)
				return null;

			if (_rootNode == null)
				_rootNode = new ReportNodeView(this, null, null, null);

			return _rootNode;
		}

		public override NodeViewCollection GetChildNodes(NodeView parentNodeView)
		{
			if (!IncludePOs)
				return new NodeViewCollection();

			if (parentNodeView == null)
				throw new ArgumentNullException("parentNodeView");

			ReportNodeView reportNodeView = parentNodeView as ReportNodeView;
			if (reportNodeView == null)
				throw new ArgumentException(PlantToolsResources.Msg_InvalidArgument, "parentNodeView");

			NodeViewCollection nodeViews = new NodeViewCollection();

			// Only the root has children; any other report node gets an empty collection.
			if (parentNodeView == _rootNode)
			{
				foreach (ReportInfo repInfo in _reports)
				{
					PelberaDataTable dataTable = null;
					// Tables are built eagerly on every call. A failing report, such as a missing
					// file, still gets a node, with a null table, since the exception is
					// swallowed.
					try
					{
						dataTable = PrepareDataTable(repInfo);
					}
					catch (Exception)
					{
					}

					ReportNodeView childNodeView = new ReportNodeView(this, reportNodeView, dataTable, repInfo);
					nodeViews.Add(childNodeView);
				}
			}

			return nodeViews;
		}

		public override PelberaDataTable PrepareDataTable(NodeView nodeView)
		{
			if (!IncludePOs)
				return null;

			if (nodeView == null)
				throw new ArgumentNullException("nodeView");

			ReportNodeView reportNodeView = nodeView as ReportNodeView;
			if (reportNodeView == null)
				throw new ArgumentException(PlantToolsResources.Msg_InvalidArgument, "nodeView");

			// The root and nodes without a ReportInfo have no table.
			if (reportNodeView == _rootNode)
				return null;

			if (reportNodeView.ReportInfo == null)
				return null;

			return PrepareDataTable(reportNodeView.ReportInfo);
		}

		public override List<PlantObjectId> GetNodeRowIds(NodeView nodeView)
		{
			return null;
		}

		public override void RefreshChildNodes(NodeView nodeView, NodeViewCollection childNodes)
		{
			
		}

		#endregion

		#region Misc methodes
		
		private PelberaDataTable PrepareDataTable(ReportInfo repInfo)
		{
			PelberaDataTable dataTable = null;

			if (repInfo == null)
			{
				dataTable = null;
				return dataTable;
			}

			string filePath = repInfo.FullFilePath;
			// A missing file throws ReportFileNotFound before the try block, so it is not
			// rewrapped as a database error.
			if (!File.Exists(filePath))
				throw new AcPlantException(ErrorType.ReportFileNotFound, String.Format(PlantToolsResources.Msg_FileNotFound, filePath));

			try
			{
				PnPQueryDefinition queryDefinition = PnPQueryDefinition.FromXmlFile(filePath);
				var fieldList = queryDefinition.SelectList;

				PnPQuery query = new PnPQuery(Database.PnPDatabase, queryDefinition);
				// We cannot target an individual PlantObject.

				// As such, we are filtering by ObjectIds.Technically this means, that we pull
				// the entire data set into memory. Indeed a rather monstrous data footprint.
				PnPRowIdArray filteredIds = GetFilteredObjectIds(PlantObjectType.SmartObject);
				// Only SmartObject ids feed the filter; a null or empty array runs the query
				// unrestricted.
				PnPDataView viewData;
				if (filteredIds != null && filteredIds.Count > 0)
					viewData = new PnPDataView(query, string.Empty, filteredIds);
				else
					viewData = new PnPDataView(query);
				try
				{
					dataTable = GetDataTable(viewData, query.PrimaryTable.Name, fieldList);
				}
				finally
				{
					// The finally block disposes the view even when GetDataTable throws.
					viewData.Dispose();
				}

				return dataTable;
			}
			catch (Exception exception)
			{
				Log.Error("[PrepareDataTable - reportInfo] - exception", exception);

				throw new AcPlantException(ErrorType.GenericDatabaseException,
					String.Format(PlantToolsResources.Msg_FailedToGenerateViewData, exception.Message), exception);
			}
		}

		#endregion

		#region IDisposable methodes

		public override void Dispose()
		{
			if (_rootNode != null)
				_rootNode.Dispose();
		}
		
		#endregion

		#region Nested Branch Classes

		/// <summary>
		/// Immutable pair of a display name and the path of the query definition that FromXmlFile
		/// loads.
		/// </summary>
		public class ReportInfo
		{
			private readonly string _name;
			private readonly string _fullFilePath;

			public ReportInfo(string name, string fullFilePath)
			{
				_name = name;
				_fullFilePath = fullFilePath;
			}

			public string Name
			{
				get { return _name; }
			}

			public string FullFilePath
			{
				get { return _fullFilePath; }
			}
		}

		#endregion
	}
}
