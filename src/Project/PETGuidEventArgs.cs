/*
 * Carries the details of a GUID-related event in one of two shapes. The first is a project or
 * drawing action, with the document, project part name, drawing and whether GUIDs should be
 * updated now. The second is a change to one column of a database row, with the row, column name,
 * new value and previous value. The constructors chain into two field-setting constructors, and
 * each fills only its own group of fields, leaving the other group at null or false. All state is
 * readonly, and the string accessors turn DBNull, null or blank values into null.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.ProjectManager;

namespace FenroNor.AcPlant.Project
{
    public class PETGuidEventArgs : EventArgs
    {
        #region Members

        /// <summary>
        /// The chained constructors choose Project or Drawing for the document form and Modified
        /// for the row form; none of them chooses None.
        /// </summary>
        public enum ActionTypeEnum
        {
            None = 0,
            Project = 1,
            Drawing = 2,
            Modified = 3
        }
        private readonly ActionTypeEnum _actionType;
        private readonly Document _document;
        private readonly string _projectPartName;
        private readonly bool _updateGuidsNow;
        private readonly PnPProjectDrawing _pnpProjectDrawing;

        private readonly object _previousValue;
        private readonly object _newValue;
        private readonly string _columnName;
        private readonly PnPRow _row;

        #endregion

        #region Constructors

        /// <summary>
        /// Defaults to updating GUIDs immediately for a whole-project action with no document, part
        /// name or drawing.
        /// </summary>
        public PETGuidEventArgs() : this(true, ActionTypeEnum.Project, null, null, null)
        {}

        public PETGuidEventArgs(bool updateGuids) : this(updateGuids, ActionTypeEnum.Project, null, null, null)
        {}

        /// <summary>
        /// Drawing form: ties the event to one open document and its project drawing entry.
        /// </summary>
        public PETGuidEventArgs(bool updateGuids, Document document, string projectPartName, PnPProjectDrawing pnpProjectDrawing) : this(updateGuids, ActionTypeEnum.Drawing, document, projectPartName, pnpProjectDrawing)
        {}

        public PETGuidEventArgs(bool updateGuidsNow, ActionTypeEnum actionType, Document document, string projectPartName, PnPProjectDrawing pnpProjectDrawing)
        {
            _actionType = actionType;
            _document = document;
            _projectPartName = projectPartName;
            _updateGuidsNow = updateGuidsNow;
            _pnpProjectDrawing = pnpProjectDrawing;
        }

        /// <summary>
        /// Row form: the document fields stay null and UpdateGuidsNow stays false, whatever action
        /// type is passed in.
        /// </summary>
        public PETGuidEventArgs(ActionTypeEnum actionType, PnPRow row, string columnName, object newValue, object previousValue)
        {
            _actionType = actionType;
            _row = row;
            _columnName = columnName;
            _newValue = newValue;
            _previousValue = previousValue;
        }

        public PETGuidEventArgs(PnPRow row, string columnName, object newValue, object previousValue)
            : this(ActionTypeEnum.Modified, row, columnName, newValue, previousValue)
        { }


        #endregion

        #region Properties
        public ActionTypeEnum ActionType
        {
            get { return _actionType; }
        }

        public Document Document
        {
            get { return _document; }
        }

        public string ProjectPartName
        {
            get { return _projectPartName; }
        }

        public bool UpdateGuidsNow
        {
            get { return _updateGuidsNow; }
        }

        public PnPProjectDrawing PnpProjectDrawing
        {
            get { return _pnpProjectDrawing; }
        }


        public object PreviousValue
        {
            get { return _previousValue; }
        }

        /// <summary>
        /// Normalises the previous value so callers only need a null check; for example,
        /// DBNull.Value or "   " gives null, and "A-101" gives "A-101".
        /// </summary>
        public string PreviousString
        {
            get
            {
                if (_previousValue == DBNull.Value || _previousValue == null || String.IsNullOrWhiteSpace(_previousValue.ToString()))
                    return null;
                return _previousValue.ToString();
            }
        }


        public object NewValue
        {
            get { return _newValue; }
        }

        /// <summary>
        /// Uses the same normalisation as PreviousString, applied to the new value.
        /// </summary>
        public string NewString
        {
            get
            {
                if (_newValue == DBNull.Value || _newValue == null || String.IsNullOrWhiteSpace(_newValue.ToString()))
                    return null;
                return _newValue.ToString();
            }
        }

        public string ColumnName
        {
            get { return _columnName; }
        }

        public PnPRow Row
        {
            get { return _row; }
        }

        #endregion
    }
}
