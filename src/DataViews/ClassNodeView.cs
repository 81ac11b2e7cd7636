/*
 * Represents a tree node for one database table, where Name is the raw table name and DisplayName
 * is the database's localized class name. The table name P3dLineGroup is the exception and always
 * shows the pipelines resource label. Data table and row ids come from the NodeView base, either
 * passed in or loaded lazily.
 */
using System.Collections.Generic;
using FenroNor.AcPlantCommon;
using FenroNor.PlantToolResources.Resources;
using FenroNor.PlantToolLogger;

namespace FenroNor.AcPlant.DataViews
{
    internal class ClassNodeView : NodeView
    {
        private static log4net.ILog Log { get { return LogHelper.Log(); } }

        private string _tableName;

        internal ClassNodeView(HierarchicalDataView parentDataView, ClassNodeView baseClass, PelberaDataTable dataTable, string tableName)
            : base(parentDataView, baseClass, dataTable)
        {
            _tableName = tableName;
        }

        internal ClassNodeView(HierarchicalDataView parentDataView, ClassNodeView baseClass, string tableName, List<PlantObjectId> rowIds)
            : base(parentDataView, baseClass, rowIds)
        {
            _tableName = tableName;
        }

        public override string Name
        {
            get { return _tableName; }
        }
        public override string DisplayName
        {
            get 
            {
                // This one table name skips the database lookup and uses a fixed localized label.
                if (_tableName == "P3dLineGroup")
                {
                    return PlantToolsResources.Pipelines;
                }

                // Requires the parent view's Database to be available at the time of the call.
                return _parentDataView.Database.GetLocalizedClassDisplayName(_tableName);
            }
        }

        public string TableName
        {
            get { return _tableName; }
        }
    }
}
