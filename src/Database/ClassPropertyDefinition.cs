using System;
using Autodesk.ProcessPower.DataObjects;

using FenroNor.AcPlantCommon;

namespace FenroNor.AcPlant.Database
{
    /// <summary>
    /// Thin wrapper over one PnPColumn. Only the column and the inherited flag are held here. Every
    /// attribute (hidden, read-only, description, display name, default value, picklist) is read
    /// and written through the owning ClassDefinition, which is passed this instance.
    /// </summary>
    public class ClassPropertyDefinition : IClassPropertyDefinition
    {
        #region Constructor

        /// <summary>
        /// Instantiates an AcPlant ClassPropertyDefinition with the P&ID
        /// PnPColumn, Autodesk.ProcessPower.DataObjects.PnPColumn specified.
        /// </summary>
        internal ClassPropertyDefinition(
            ClassDefinition clsDef,
            PnPColumn col,
            bool isInherited)
        {
            if (clsDef == null)
                throw new ArgumentNullException("clsDef");
            // Casting to object makes this a plain reference check, so it does not go through any
            // == operator that PnPColumn may define.
            if ((object)col == null)
                throw new ArgumentNullException("col");

            _column = col;
            _classDef = clsDef;
            // Only the inherited flag is readonly. It is fixed when the object is built, and no
            // member here changes it.
            _isInherited = isInherited;
        }

        #endregion Constructor

        #region Public Methods

        /// <summary>
        /// Name property
        /// </summary>
        /// <value>
        /// This is the human readable name of the ClassPropertyDefinition
        /// </value>
        public string Name
        {
            get
            {
                // Name is the key for Equals and GetHashCode. If it changes, an instance already
                // stored in a hashed collection can no longer be found.
                return _column.Name;
            }
        }

        /// <summary>
        /// LocalizedDisplayName property
        /// </summary>
        /// <value>
        /// This is the localized friendly name of the ClassPropertyDefinition
        /// </value>
        public string LocalizedDisplayName
        {
            get
            {
                // This value is not cached here. Each read asks the class definition again, so it
                // reflects the current state there.
                return _classDef.GetPropertyLocalizedDisplayName(this);
            }
        }


        /// <summary>
        /// Hidden property
        /// </summary>
        /// <value>
        /// This denotes whether this ClassPropertyDefinition should be hidden
        /// when the owner is being displayed.
        /// </value>
        public bool Hidden
        {
            get
            {
                return _classDef.GetPropertyHiddenFlag(this);
            }
            set
            {
                // The setter stores nothing on this object. The value lives only in the class
                // definition, and the getter reads it back from there.
                _classDef.SetPropertyHiddenFlag(this, value);
            }
        }

        /// <summary>
        /// ReadOnly property
        /// </summary>
        /// <value>
        /// This denotes whether this ClassPropertyDefinition is read-only.
        /// </value>
        public bool ReadOnly
        {
            get
            {
                return _classDef.GetPropertyReadOnlyFlag(this);
            }
            set
            {
                _classDef.SetPropertyReadOnlyFlag(this, value);
            }
        }

        /// <summary>
        /// ExtensionColumn property
        /// </summary>
        /// <value>
        /// This denotes whether this ClassPropertyDefinition was a user added
        /// column.
        /// </value>
        public bool IsExtensionColumn
        {
            get
            {
                // This comes straight from the column, unlike the attribute flags, which are
                // resolved by the class definition.
                return _column.IsExtensionColumn;
            }
        }

        /// <summary>
        /// DisplayName property
        /// </summary>
        /// <value>
        /// This returns the human readable string that should be used when
        /// displaying this ClassPropertyDefinition.
        /// </value>
        public string DisplayName
        {
            get
            {
                return _classDef.GetPropertyDisplayName(this);
            }
            set
            {
                _classDef.SetPropertyDisplayName(this, value);
            }
        }

        /// <summary>
        /// Exposes the owning definition through its interface. It is always non-null because the
        /// constructor rejects null.
        /// </summary>
        public IClassDefinition ClassDefinition
        {
            get
            {
                return _classDef;
            }
        }

        public bool IsUserVisible
        {
            get
            {
                return _classDef.IsPropertyUserVisible(this);
            }
        }

        /// <summary>
        /// IsInherited property
        /// </summary>
        /// <value>
        /// This denotes whether this ClassPropertyDefinition has been
        /// obtained from the base classes.
        /// </value>
        public bool IsInherited
        {
            get
            {
                return _isInherited;
            }
        }

        /// <summary>
        /// UserDisplayName property
        /// </summary>
        /// <value>
        /// This returns the human readable string that should be used when
        /// displaying this ClassPropertyDefinition. By use of this property,
        /// inherited ClassPropertyDefinitions are displayed with an asterix
        /// to denote visually that they are inherited.
        /// </value>
        public string UserDisplayName
        {
            get
            {
                if (IsInherited)
                {
                    // An inherited property whose DisplayName is "Tag" shows as "*Tag". A null
                    // DisplayName still yields "*", because concatenation with null gives an empty
                    // string.
                    return "*" + DisplayName;
                }

                return DisplayName;
            }
        }

        /// <summary>
        /// Description property
        /// </summary>
        /// <value>
        /// This denotes the description of this ClassPropertyDefinition.
        /// </value>
        public string Description
        {
            get
            {
                return _classDef.GetPropertyDescription(this);
            }
            set
            {
                _classDef.SetPropertyDescription(this, value);
            }
        }

        /// <summary>
        /// PropertyType property
        /// </summary>
        /// <value>
        /// This denotes the type of this ClassPropertyDefinition.
        /// </value>
        public string PropertyType
        {
            get
            {
                // This is the type text supplied by the class definition. It is separate from
                // DataType, which is the column's .NET type.
                return _classDef.GetPropertyType(this);
            }
        }

        /// <summary>
        /// IsDescriptionInherited property
        /// </summary>
        /// <value>
        /// This denotes whether the description is inherited by this
        /// ClassPropertyDefinition from a BaseClass or ModelItem in
        /// the same baseclass hierarchy.
        /// </value>
        public bool IsDescriptionInherited
        {
            get
            {
                // Each Is...Inherited query is answered by the class definition for this property.
                // It is independent of IsInherited, which only records how this object was
                // created.
                return _classDef.IsPropertyDescriptionInherited(this);
            }
        }

        /// <summary>
        /// IsDefaultValueInherited property
        /// </summary>
        /// <value>
        /// This denotes whether the default value is inherited by this
        /// ClassPropertyDefinition from a BaseClass or ModelItem in
        /// the same baseclass hierarchy.
        /// </value>
        public bool IsDefaultValueInherited
        {
            get
            {
                return _classDef.IsPropertyDefaultValueInherited(this);
            }
        }

        /// <summary>
        /// IsHiddenAttributeInherited property
        /// </summary>
        /// <value>
        /// This denotes whether the hidden attribute is inherited by this
        /// ClassPropertyDefinition from a BaseClass or ModelItem in
        /// the same baseclass hierarchy.
        /// </value>
        public bool IsHiddenAttributeInherited
        {
            get
            {
                return _classDef.IsPropertyHiddenAttributeInherited(this);
            }
        }

        /// <summary>
        /// IsDisplayNameAttributeInherited property
        /// </summary>
        /// <value>
        /// This denotes whether the DisplayName attribute is inherited by this
        /// ClassPropertyDefinition from a BaseClass or ModelItem in
        /// the same baseclass hierarchy.
        /// </value>
        public bool IsDisplayNameAttributeInherited
        {
            get
            {
                return _classDef.IsPropertyDisplayNameAttributeInherited(this);
            }
        }


        /// <summary>
        /// IsReadOnlyInherited property
        /// </summary>
        /// <value>
        /// This denotes whether the read-only attribute is inherited by this
        /// ClassPropertyDefinition from a BaseClass or ModelItem in
        /// the same baseclass hierarchy.
        /// </value>
        public bool IsReadOnlyInherited
        {
            get
            {
                return _classDef.IsPropertyReadOnlyInherited(this);
            }
        }


        /// <summary>
        /// IsSelectionListTypeInherited property
        /// </summary>
        /// <value>
        /// This denotes whether the picklist type is inherited by this
        /// ClassPropertyDefinition from a BaseClass or ModelItem in
        /// the same baseclass hierarchy.
        /// </value>
        public bool IsSelectionListTypeInherited
        {
            get
            {
                return _classDef.IsPropertySelectionListInherited(this);
            }
        }

        /// <summary>
        /// DefaultValue property
        /// </summary>
        /// <value>
        /// This returns the default value string for this
        /// ClassPropertyDefinition.
        /// </value>
        public string DefaultValue
        {
            get
            {
                return _classDef.GetPropertyDefaultValue(this);
            }
            set
            {
                _classDef.SetPropertyDefaultValue(this, value);
            }
        }

        /// <summary>
        /// IsRegularPickListColumn property
        /// </summary>
        /// <value>
        /// This denotes whether this ClassPropertyDefinition has regular
        /// pick list.
        /// </value>
        public bool IsRegularPickListColumn
        {
            get
            {
                return _classDef.IsRegularPickListColumn(this);
            }

        }

        /// <summary>
        /// IsSymbolPickListColumn property
        /// </summary>
        /// <value>
        /// This denotes whether this ClassPropertyDefinition has symbol pick
        /// list.
        /// </value>
        public bool IsSymbolPickListColumn
        {
            get
            {
                return _classDef.IsSymbolPickListColumn(this);
            }
        }

        /// <summary>
        /// DataType property
        /// </summary>
        /// <value>
        /// This returns the type of this property, eg:Text, YesNo, etc.
        /// </value>
        public Type DataType
        {
            get
            {
                // This is taken directly from the column and cannot be set through this class.
                return _column.ColumnType;
            }
        }

        #region Object
        public override bool Equals(object obj)
        {
            // Comparing exact runtime types means an instance of a derived type never equals a
            // base instance, even with the same Name. This also keeps the cast below from
            // returning null.
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }

            ClassPropertyDefinition def = (obj as ClassPropertyDefinition);
            // Identity rests on Name alone, using ordinal and case-sensitive string equality. The
            // owning class definition and the inherited flag are ignored, so definitions from
            // different classes that share a column name compare equal.
            return Name == def.Name;
        }

        public override int GetHashCode()
        {
            // Name is read once so the null test and the hash use the same value. A null name
            // hashes to 0, which matches Equals treating two null names as equal.
            string name = Name;
            return name == null ? 0 : name.GetHashCode();
        }
        #endregion Object

        /// <summary>
        /// GetPicklistName returns the name of the picklist associated for
        /// this class property definition
        /// </summary>
        public string GetPicklistName()
        {
            return _classDef.GetPicklistName(this);
        }

        /// <summary>
        /// SetPicklistName associates a new picklist to the ClassPropertyDefinition
        /// </summary>
        /// <param name="newPickListName"></param>
        public void SetPicklistName(string newPickListName)
        {
            _classDef.SetPicklistName(this, newPickListName);
        }

        /// <summary>
        /// RemoveDescriptionAttribute removes the description attribute.
        /// </summary>
        public void RemoveDescriptionAttribute()
        {
            // Removal is delegated like the setters. This object keeps no state to clear.
            _classDef.RemovePropertyDescriptionAttribute(this);
        }

        /// <summary>
        /// RemoveHiddenAttribute removes the hidden attribute.
        /// </summary>
        public void RemoveHiddenAttribute()
        {
            _classDef.RemovePropertyHiddenAttribute(this);
        }

        /// <summary>
        /// RemoveReadOnlyAttribute removes the read only attribute.
        /// </summary>
        public void RemoveReadOnlyAttribute()
        {
            _classDef.RemovePropertyReadOnlyAttribute(this);
        }

        /// <summary>
        /// RemoveDefaultValueAttribute removes the defaultvalue attribute. 
        /// </summary>
        public void RemoveDefaultValueAttribute()
        {
            _classDef.RemovePropertyDefaultValueAttribute(this);
        }

        /// <summary>
        /// RemovePicklistAttribute removes the picklist attribute.
        /// </summary>
        public void RemovePicklistAttribute()
        {
            _classDef.RemovePropertyPicklistAttribute(this);
        }

        #endregion Public Methods


        #region Private Methods
        /// <summary>
        /// PnPColumn property
        /// </summary>
        /// <value>
        /// This returns internal P&ID representation of this
        /// ClassPropertyDefinition object.
        /// </value>
        internal Autodesk.ProcessPower.DataObjects.PnPColumn Column
        {
            // Returns the column given to the constructor. It is internal, so only this assembly
            // can reach the underlying column.
            get
            {
                return _column;
            }
        }
        #endregion Private Methods


        #region Private Data
        /// <summary>
        /// This denotes internal P&ID representation of this
        /// ClassPropertyDefinition object.
        /// </summary>
        private Autodesk.ProcessPower.DataObjects.PnPColumn _column;

        /// <summary>
        /// _classDef is a reference to the ClassDefinition.
        /// </summary>
        private ClassDefinition _classDef;

        /// <summary>
        /// _isInherited flag is used to denote whether this object has
        /// been inherited from a base class or a ModelItem.
        /// </summary>
        private readonly bool _isInherited;

        #endregion Private Data
    }
}
