/*
 * Wraps one Plant Database table as a class definition. It reads the table's columns into property
 * definitions, exposes table and column attributes as typed properties, and builds the tree of
 * derived classes on demand. The constructor expects the base class to be built already, because
 * it copies the base's property list first and marks those entries inherited; GetDerivedClasses
 * then creates each child with this object as its base, so the tree is built top-down and lazily.
 * The schema edits AddNewClass, AddNewProperty and RemoveProperty change the PnPTable and then
 * update the in-memory lists of this class and its loaded descendants. A process-wide dictionary
 * gives out one runtime GUID per database and table name.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Xml.Serialization;
using FenroNor.AcPlantCommon;
using FenroNor.PlantToolLogger;
using Autodesk.ProcessPower.DataObjects;
using log4net;

namespace FenroNor.AcPlant.Database
{
    /// <summary>
    /// The property lists are filled in the constructor and changed later only by AddNewProperty,
    /// PropagateNewlyCreatedProperty and RemovePropertyFromLists. Each of these keeps
    /// _allProperties holding every entry of _properties and _extensionProperties.
    /// </summary>
    public class ClassDefinition : IClassDefinition
    {
        #region Private Members

        // Represents the root class of the hierarchy
        private readonly IClassDefinition _baseClass;

        // Indicates if the derived classes are loaded yet.
        private bool _derivedClassesLoaded = false;

        #endregion

        #region Protected Members

        // Needed to access TYPE metadata of a column.
        protected PnPTable _pnpTable;

        // Needed to access project localization resources.
        protected PlantDatabase _db;

        #endregion

        #region Constructor

        /// <summary>
        /// Build a property definition from given <see cref="PnPTable"/>.
        /// </summary>
        /// <param name="table">A Plant Database table definition.</param>
        /// <param name="baseClass">Underlying base class</param>
        public ClassDefinition(PlantDatabase db, PnPTable table, IClassDefinition baseClass)
        {
            // The property lists are field initializers, so they already exist here. PnpTable must
            // be set before GetTableGuid and the column scans, because they all read it.
            _db = db;
            PnpTable = table;
            _baseClass = baseClass;

            // Store the GUID generated in the constructor into the category
            _categoryGuid = GetTableGuid(PnpTable);

            // Add in existing columns for each base class BEFORE adding this class's columns
            if (_baseClass != null)
            {
                // Inherited entries come first. Each base property is looked up by name in this
                // table's AllColumns and wrapped again with this class as owner and the inherited
                // flag set.
                foreach (ClassPropertyDefinition baseClassProp in _baseClass.Properties)
                {
                    PnPColumn col = PnpTable.AllColumns[baseClassProp.Name];
                    ClassPropertyDefinition prop = new ClassPropertyDefinition(this, col, true);
                    _properties.Add(prop);
                }
            }

            // Read in the 'real' columns of the class.
            foreach (PnPColumn column in PnpTable.Columns)
            {
                // PnPID and the PNPGUID column are kept even though they are system columns. Any
                // other column must be non-system, have a name and not be AcquisitionProperties,
                // compared case-insensitively.
                if (column.Name == PnPDatabase.PnPID ||
                   column.Name == PnPInformationSchema.PNPBASE_TABLE.PNPGUID ||
                   ((column.IsSystem == false) &&
                   !String.IsNullOrEmpty(column.Name) &&
                   String.Compare(column.Name, "AcquisitionProperties", true) != 0))
                {
                    // The TYPE check runs after the name filter, so even PnPID or PNPGUID are
                    // dropped when they are typed PnPFlagType.
                    string typeString = PnpTable.GetColumnAttribute(column.Name, "TYPE");
                    if (!String.IsNullOrEmpty(typeString) && String.Compare(typeString, "PnPFlagType", true) == 0)
                    {
                        continue; // we don't want to display flags (they are always system properties)
                    }
                    ClassPropertyDefinition prop = new ClassPropertyDefinition(this, column, false);
                    _properties.Add(prop);
                }
            }

            // Read in extension columns.
            foreach (PnPColumn col in PnpTable.AllColumns)
            {
                // Extension columns are taken from AllColumns rather than Columns and go into
                // their own list, separate from the local properties.
                if (col.IsExtensionColumn)
                {
                    bool isSystemProperty = false;

                    // An extension column whose name also exists on the base table is marked
                    // inherited through the third constructor argument. With no base table, every
                    // extension column counts as local.
                    if (PnpTable.BaseTable != null)
                    {
                        isSystemProperty = PnpTable.BaseTable.AllColumns.Contains(col.Name);
                    }
                    ClassPropertyDefinition prop = new ClassPropertyDefinition(this, col, isSystemProperty);
                    _extensionProperties.Add(prop);
                }
            }

            // _allProperties is filled last, so at construction its order is local entries then
            // extension entries: properties [PnPID, Tag] and extensions [X] give [PnPID, Tag, X].
            foreach (IClassPropertyDefinition prop in _properties)
            {
                _allProperties.Add(prop);
            }
            foreach (IClassPropertyDefinition prop in _extensionProperties)
            {
                _allProperties.Add(prop);
            }
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Each call wraps the live list in a new read-only view, so later AddNewProperty or
        /// RemoveProperty changes show through it.
        /// </summary>
        public ReadOnlyCollection<IClassPropertyDefinition> Properties
        {
            get { return _properties.AsReadOnly(); }
        }

        public ReadOnlyCollection<IClassPropertyDefinition> ExtensionProperties
        {
            get { return _extensionProperties.AsReadOnly(); }
        }

        public ReadOnlyCollection<IClassPropertyDefinition> AllProperties
        {
            get { return _allProperties.AsReadOnly(); }
        }

        public IClassDefinition BaseClass
        {
            get { return _baseClass; }
        }

        /// <summary>
        /// Plant Database table name.
        /// </summary>
        public string Name
        {
            get { return PnpTable.Name; }
        }

        /// <summary>
        /// Plant Database table name upper case.
        /// </summary>
        public string NameUpperCase
        {
            // Upper-cased with the current culture. GetDerivedClassDefinition compares it with the
            // upper-cased argument to match names regardless of case.
            get { return Name.ToUpper(); }
        }

        /// <summary>
        /// The setter passes the attribute's current type string back, so only the value changes.
        /// </summary>
        public virtual string DisplayName
        {
            get { return PnpTable.GetTableAttributeValue(PnPDatabase.DisplayNameAttribute); }
            set
            {
                string sAttrType = PnpTable.GetTableAttributeType(PnPDatabase.DisplayNameAttribute);
                PnpTable.SetTableAttribute(PnPDatabase.DisplayNameAttribute, value, sAttrType);
            }
        }

        /// <summary>
        /// Resolved by the database on every read, keyed by the table name, unlike DisplayName,
        /// which reads the raw table attribute.
        /// </summary>
        public virtual string LocalizedDisplayName
        {
            get { return _db.GetLocalizedClassDisplayName(PnpTable.Name); }
        }

        /// <summary>
        /// Same read/write pattern as DisplayName. IsAnnotationStyleInherited and
        /// DeleteAnnotationStyleClassAttribute work on the same attribute name.
        /// </summary>
        public string AnnotationStyleName
        {
            get { return PnpTable.GetTableAttributeValue("AnnotationStyleName"); }
            set
            {
                string sAttrType = PnpTable.GetTableAttributeType("AnnotationStyleName");
                PnpTable.SetTableAttribute("AnnotationStyleName", value, sAttrType);
            }
        }

        public string GraphicalStyleName
        {
            get { return PnpTable.GetTableAttributeValue("GraphicalStyleName"); }
            set
            {
                string sAttrType = PnpTable.GetTableAttributeType("GraphicalStyleName");
                PnpTable.SetTableAttribute("GraphicalStyleName", value, sAttrType);
            }
        }

        public string TagFormatName
        {
            get { return PnpTable.GetTableAttributeValue("TagFormatName"); }
            set
            {
                string sAttrType = PnpTable.GetTableAttributeType("TagFormatName");
                PnpTable.SetTableAttribute("TagFormatName", value, sAttrType);
            }
        }

        /// <summary>
        /// A missing or unparsable attribute reads as false. The setter writes bool.ToString, that
        /// is True or False, which bool.TryParse reads back.
        /// </summary>
        public bool HasFlowDirection
        {
            get
            {
                bool bIsSupported;
                return bool.TryParse(PnpTable.GetTableAttributeValue("HasFlowDirection"), out bIsSupported)
                    ? bIsSupported
                    : false;
            }
            set
            {
                string sAttrType = PnpTable.GetTableAttributeType("HasFlowDirection");
                PnpTable.SetTableAttribute("HasFlowDirection", value.ToString(), sAttrType);
            }
        }

        /// <summary>
        /// Bit 0 of the shared BitwiseFlagValue attribute. SupportedStandards uses the remaining
        /// bits of the same number.
        /// </summary>
        public bool Substitution
        {
            get
            {
                uint uiStdValue;
                if (!uint.TryParse(PnpTable.GetTableAttributeValue("BitwiseFlagValue"), out uiStdValue))
                {
                    return false;
                }
                return (uiStdValue & 1u) != 0;
            }
            set
            {
                uint uiStdValue;
                // Nothing is written when the current value does not parse as uint, so this setter
                // cannot create the attribute. True ORs in 1 and false ANDs with ~1: stored 6 set
                // true becomes 7, stored 7 set false becomes 6, and the other bits stay.
                if (uint.TryParse(PnpTable.GetTableAttributeValue("BitwiseFlagValue"), out uiStdValue))
                {
                    uint flag = value ? 1u : ~1u;
                    uint uiValue = value ? uiStdValue | flag : uiStdValue & flag;
                    string sAttrType = PnpTable.GetTableAttributeType("BitwiseFlagValue");
                    PnpTable.SetTableAttribute("BitwiseFlagValue", uiValue.ToString(), sAttrType);
                }
            }
        }

        public uint SupportedStandards
        {
            get
            {
                uint uiSupportedStandard;
                if (!uint.TryParse(PnpTable.GetTableAttributeValue("BitwiseFlagValue"), out uiSupportedStandard))
                {
                    return 0;
                }
                // Clears bit 0 so the Substitution flag never shows up here: stored 7 reads as 6.
                // A missing or unparsable value reads as 0.
                return uiSupportedStandard & ~1u;
            }
            set
            {
                uint uiStdValue;
                if (uint.TryParse(PnpTable.GetTableAttributeValue("BitwiseFlagValue"), out uiStdValue))
                {
                    // Keeps the current Substitution bit by adding 1 when it is set: stored 7 with
                    // value 10 writes 11, and stored 6 with value 10 writes 10. Like the
                    // Substitution setter, nothing is written unless the current value parses.
                    uint valueToSet = ((uiStdValue & 1u) == 1) ? (value + 1u) : (value);
                    string sAttrType = PnpTable.GetTableAttributeType("BitwiseFlagValue");
                    PnpTable.SetTableAttribute("BitwiseFlagValue", valueToSet.ToString(), sAttrType);

                }
            }
        }

        public bool IsAnnotationStyleInherited
        {
            get { return IsTableAttributeInherited("AnnotationStyleName"); }
        }

        public bool IsTagFormatNameInherited
        {
            get { return IsTableAttributeInherited("TagFormatName"); }
        }
        public bool IsGraphicalStyleInherited
        {
            get { return IsTableAttributeInherited("GraphicalStyleName"); }
        }

        public bool IsSubstitutionInherited
        {
            get { return IsTableAttributeInherited("BitwiseFlagValue"); }
        }

        /// <summary>
        /// Substitution and SupportedStandards share one attribute, so this and
        /// IsSubstitutionInherited always give the same answer.
        /// </summary>
        public bool IsSupportedStandardsInherited
        {
            get { return IsTableAttributeInherited("BitwiseFlagValue"); }
        }

        public bool IsFlowDirectionInherited
        {
            get { return IsTableAttributeInherited("HasFlowDirection"); }
        }

        public bool HasInstances
        {
            // PnPTable.HasRows returns 'true' if the class has instances or derived class instances.
            get { return PnpTable.HasRows; }
        }

        public bool IsAbstract
        {
            get { return PnpTable.IsAbstract; }
        }

        /// <summary>
        /// Builds a new copy on every call from the local list only, while AllPropertiesNames also
        /// includes extension entries. The foreach casts each entry to ClassPropertyDefinition.
        /// </summary>
        public StringCollection PropertiesNames
        {
            get
            {
                StringCollection ret = new StringCollection();
                foreach (ClassPropertyDefinition prop in _properties)
                {
                    ret.Add(prop.Name);
                }
                return ret;
            }
        }

        public StringCollection AllPropertiesNames
        {
            get
            {
                StringCollection ret = new StringCollection();
                foreach (ClassPropertyDefinition prop in _allProperties)
                {
                    ret.Add(prop.Name);
                }
                return ret;
            }
        }

        /// <summary>
        /// The qualified form is table name, dot, property name: property Tag on table Pump gives
        /// Pump.Tag.
        /// </summary>
        public StringCollection PropertiesQualifiedNames
        {
            get
            {
                StringCollection ret = new StringCollection();
                foreach (ClassPropertyDefinition prop in _properties)
                {
                    ret.Add(Name + "." + prop.Name);
                }
                return ret;
            }
        }

        public StringCollection AllPropertiesQualifiedNames
        {
            get
            {
                StringCollection ret = new StringCollection();
                foreach (ClassPropertyDefinition prop in _allProperties)
                {
                    ret.Add(Name + "." + prop.Name);
                }
                return ret;
            }
        }

        /// <summary>
        /// Generated Guid for a PnP Table.
        /// </summary>
        public Guid Identifier
        {
            // Starts as the cached GUID for this database and table. Setting it changes only this
            // instance, not the shared cache that GetTableGuid reads.
            get { return _categoryGuid; }
            set { _categoryGuid = value; }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Two class definitions are equal when they are of the same type and have the same name.
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            // Types must match exactly, so a subclass instance never equals a plain
            // ClassDefinition with the same name. Names are compared case-sensitively.
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }

            // After the exact type check above, this only supplies the typed reference.
            if (!(obj is ClassDefinition other))
            {
                return false;
            }

            return this.Name == other.Name;
        }

        /// <summary>
        /// Hashes the name only, in line with Equals, so separately built instances for the same
        /// table get the same hash.
        /// </summary>
        public override int GetHashCode()
        {
            return this.Name != null ? this.Name.GetHashCode() : 0;
        }

        /// <summary>
        /// True if this class has at least one derived class.
        /// </summary>
        [XmlIgnore]
        public bool HasDerivedClasses
        {
            get
            {
                // Reading this loads and caches the derived classes, building their definitions
                // and column lists, if that has not happened yet.
                return GetDerivedClasses()?.Count > 0;
            }
        }

        /// <summary>
        /// Returns a collection of ClassDefinition objects
        /// that have current class as a base class.
        /// </summary>
        /// <returns></returns>
        public ReadOnlyCollection<IClassDefinition> GetDerivedClasses()
        {
            // The cache is filled once. Later calls return a view of the same list, which
            // AddNewClass also appends to.
            if (!_derivedClassesLoaded)
            {
                if (PnpTable != null && PnpTable.HasDerivedTables)
                {
                    // create a sorted list
                    var temp = (PnpTable.DerivedTables).Cast<string>().ToList();
                    // Derived table names are sorted with the default string comparer, so children
                    // come back in name order. CompareTreePosition relies on this order to rank
                    // siblings.
                    temp.Sort();

                    foreach (string table in temp)
                    {
                        PnPTable pnpTable = PnpTable.Database.Tables[table];
                        // Under the principal base table, derived tables whose names start with
                        // PnP (any case) are skipped. Under other tables such names are kept.
                        if (PnpTable.IsPrincipalBase && pnpTable.Name.StartsWith("PnP", StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                        string val = pnpTable.GetTableAttributeValue("ISSYSTEM");
                        // A table is left out only when ISSYSTEM reads True, ignoring case. A
                        // missing or other value keeps it.
                        if (String.IsNullOrEmpty(val) || String.Compare(val, bool.TrueString, true) != 0)
                        {
                            // Passing this as the base makes the child copy this class's
                            // properties first, as inherited entries.
                            ClassDefinition derivedClsDef = new ClassDefinition(_db, pnpTable, this);
                            _derivedClasses.Add(derivedClsDef);
                        }
                    }
                }
                // Set even when there were no derived tables, so an empty result is cached as
                // well.
                _derivedClassesLoaded = true;
            }
            return _derivedClasses.AsReadOnly();
        }

        /// <summary>
        /// Retrieves class definition based on its name.
        /// </summary>
        /// <param name="className">Class name whose definition to return.</param>
        /// <returns></returns>
        public IClassDefinition GetDerivedClassDefinition(string className)
        {
            // A null or empty name throws instead of returning null.
            if (String.IsNullOrEmpty(className))
            {
                throw new ArgumentException(global::FenroNor.PlantToolResources.Resources.PlantToolsResources.NullOrEmptyParameter, "className");
            }
            // Matches this class either exactly or after upper-casing both sides, so pump matches
            // Pump.
            if (Name == className || NameUpperCase == className.ToUpper())
            {
                return this;
            }

            // Depth-first search over derived classes in their sorted order, returning the first
            // match. Each level visited loads its own derived classes, so a miss builds the whole
            // subtree.
            ReadOnlyCollection<IClassDefinition> childClassDefns = GetDerivedClasses();
            if (childClassDefns != null)
            {
                foreach (IClassDefinition childClassDef in childClassDefns)
                {
                    IClassDefinition childClassResultDef = childClassDef.GetDerivedClassDefinition(className);
                    if (childClassResultDef != null)
                    {
                        return childClassResultDef;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns a property definition by property name, searching the local and extension properties.
        /// </summary>
        /// <param name="name">Property name.</param>
        /// <returns></returns>
        public IClassPropertyDefinition GetProperty(string name)
        {
            // Exact, case-sensitive match over local and extension entries. The first of several
            // entries with the same name wins, and null means no match.
            foreach (ClassPropertyDefinition prop in _allProperties)
            {
                if (prop.Name == name)
                {
                    return prop;
                }
            }
            return null;
        }

        /// <summary>
        /// Creates a new table based on the provided source table.
        /// </summary>
        /// <param name="sourceClass">Source class definition from which new table is created</param>
        public void AddNewClass(IClassDefinition sourceClass)
        {
            try
            {
                // Adding a name that is already a derived table of this one does nothing.
                if (!PnpTable.DerivedTables.Contains(sourceClass.Name))
                {
                    PnPTable clsTable;
                    // A table of that name anywhere else in the database stops the add, with a
                    // message naming that table's current base table.
                    if (PnpTable.Database.Tables.Contains(sourceClass.Name))
                    {
                        PnPTable existingTable = PnpTable.Database.Tables[sourceClass.Name];
                        throw new AcPlantException(string.Format(global::FenroNor.PlantToolResources.Resources.PlantToolsResources.Msg_FailedToAddClass_AlreadyDefined, sourceClass.Name, Name, existingTable.BaseTableName));
                    }
                    // The new table takes this table as base and takes the abstract flag from the
                    // source definition.
                    clsTable = new PnPTable(sourceClass.Name, PnpTable, sourceClass.IsAbstract);
                    PnpTable.Database.Tables.Add(clsTable);

                    // Only an already-filled cache is updated. Otherwise the first
                    // GetDerivedClasses call finds the new table among DerivedTables.
                    if (_derivedClassesLoaded)
                    {
                        ClassDefinition clsDef = new ClassDefinition(_db, clsTable, this);
                        _derivedClasses.Add(clsDef);
                    }
                }
            }
#pragma warning disable CA1031
            catch (PnPException pnpEx)
            {
                // Database errors are rethrown as AcPlantException carrying the source name, this
                // class's name and the PnP error code, with the original as inner exception.
                throw new AcPlantException(string.Format(global::FenroNor.PlantToolResources.Resources.PlantToolsResources.Msg_FailedToAddClass, sourceClass.Name, Name, pnpEx.ErrorCode), pnpEx);
            }
        }

        /// <summary>
        /// Creates a new column based on the provided source column.
        /// </summary>
        /// <param name="sourceClassProperty"><see cref="ClassPropertyDefinition"/> of the source column.</param>
        /// <returns></returns>
        public IClassPropertyDefinition AddNewProperty(IClassPropertyDefinition sourceClassProperty)
        {
            // The name is read before the try so the error message can use it.
            string propName = sourceClassProperty.Name;
            try
            {
                // An existing name, whether local, inherited or extension, returns that definition
                // unchanged and adds nothing.
                if (HasProperty(sourceClassProperty.Name, false))
                {
                    return GetProperty(sourceClassProperty.Name);
                }
                // The source must be a ClassPropertyDefinition owned by a ClassDefinition. Other
                // implementations fail these casts with InvalidCastException, which the catch
                // below does not handle.
                ClassPropertyDefinition propDef = (ClassPropertyDefinition)sourceClassProperty;
                ClassDefinition clsDef = (ClassDefinition)sourceClassProperty.ClassDefinition;
                // The column object is cloned, so this table gets its own column instead of
                // sharing the source's. TYPE is copied from the source class's table, and
                // ISNEWCREATION is set to True on the new column.
                PnPColumn col = (PnPColumn)propDef.Column.Clone();
                PnpTable.Columns.Add(col);
                PnpTable.SetColumnAttribute(propName, "ISNEWCREATION", bool.TrueString);
                PnpTable.SetColumnAttribute(propName, "TYPE", clsDef.PnpTable.GetColumnAttribute(propName, "TYPE"));
                ClassPropertyDefinition newProp = new ClassPropertyDefinition(this, col, false);
                // The new property is appended to _properties and _allProperties but never to
                // _extensionProperties.
                _properties.Add(newProp);
                _allProperties.Add(newProp);
                // Only derived classes already in the cache are updated. Classes not yet loaded
                // pick the column up as an inherited property when they are built.
                foreach (ClassDefinition cls in _derivedClasses)
                {
                    cls.PropagateNewlyCreatedProperty(newProp);
                }
                return newProp;
            }
#pragma warning disable CA1031
            catch (PnPException pnpCaught)
            {
                throw new AcPlantException(string.Format(global::FenroNor.PlantToolResources.Resources.PlantToolsResources.Msg_FailedToAddClassProperty, propName, Name, pnpCaught.ErrorCode), pnpCaught);
            }
        }

        /// <summary>
        /// Remove the specified property.<br/>
        /// The operation will carry into derived class property lists.
        /// </summary>
        /// <param name="propDef"></param>
        public bool RemoveProperty(IClassPropertyDefinition propDef)
        {
            // Only a property defined locally by this class can be removed. Inherited or foreign
            // properties return false and change nothing.
            if (propDef.ClassDefinition.Name == Name && !propDef.IsInherited)
            {
                // The in-memory lists change only when the table reports that the column was
                // removed.
                if (PnpTable.Columns.Remove(propDef.Name))
                {
                    PropagateRemoveProperty(propDef.Name);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Uses GetDerivedClasses, so derived classes not yet cached are loaded before the walk.
        /// Each level removes the name from its own three lists.
        /// </summary>
        public void PropagateRemoveProperty(string propertyName)
        {
            RemovePropertyFromLists(propertyName);
            foreach (ClassDefinition clsDef in GetDerivedClasses())
            {
                clsDef.PropagateRemoveProperty(propertyName);
            }
        }

        public bool IsRegularPickListColumn(IClassPropertyDefinition propDef)
        {
            string pickListType;
            string pickListTypeAttr;

            // A column is a regular pick list when its type is PnPPickListType (any case) and
            // pickListType is missing, empty or Regular. It is a symbol pick list when
            // pickListType is SymbolSelect. With the type set and no pickListType, only this
            // method returns true.
            pickListType = PnpTable.GetColumnAttribute(propDef.Name, "type");
            if (String.Compare(pickListType, "PnPPickListType", true) == 0)
            {
                // this is a pick list type - let's now see what kind of pick list it is
                pickListTypeAttr = PnpTable.GetColumnAttribute(propDef.Name, "pickListType");
                if (String.IsNullOrEmpty(pickListTypeAttr) || String.Compare(pickListTypeAttr, "Regular", true) == 0)
                {
                    return true;
                }
            }

            return false;
        }

        public bool IsSymbolPickListColumn(IClassPropertyDefinition propDef)
        {
            string pickListType;
            string pickListTypeAttr;

            pickListType = PnpTable.GetColumnAttribute(propDef.Name, "type");
            if (String.Compare(pickListType, "PnPPickListType", true) == 0)
            {
                //this is a pick list type - let's now see what kind of pick list it is
                pickListTypeAttr = PnpTable.GetColumnAttribute(propDef.Name, "pickListType");
                if (!String.IsNullOrEmpty(pickListTypeAttr) && String.Compare(pickListTypeAttr, "SymbolSelect", true) == 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns null for columns that are neither kind of pick list. Otherwise it returns the
        /// stored PICKLISTNAME value as read.
        /// </summary>
        public string GetPicklistName(IClassPropertyDefinition propDef)
        {
            if (IsRegularPickListColumn(propDef) || IsSymbolPickListColumn(propDef))
            {
                string res = PnpTable.GetColumnAttribute(propDef.Name, "PICKLISTNAME");

                return res;
            }
            else
            {
                return null;
            }
        }

        public void SetPicklistName(IClassPropertyDefinition propDef, string newPickListName)
        {
            // Ignored for columns that are not already pick lists, so it cannot turn a plain
            // column into one. The type is written back as PnPPickListType.
            if (IsRegularPickListColumn(propDef) || IsSymbolPickListColumn(propDef))
            {
                PnpTable.SetColumnAttribute(propDef.Name, "PICKLISTNAME", newPickListName);
                PnpTable.SetColumnAttribute(propDef.Name, "type", "PnPPickListType");
            }
        }

        /// <summary>
        /// Check if specified property exists.
        /// </summary>
        /// <param name="propertyName"></param>
        /// <param name="addMissing"></param>
        /// <returns></returns>
        public bool HasProperty(string propertyName, bool addMissing = false)
        {
            // Case-sensitive search over local and extension entries.
            foreach (IClassPropertyDefinition prop in _allProperties)
            {
                if (prop.Name == propertyName)
                {
                    return true;
                }
            }
            // With addMissing, a string column of length 255 is created and added through
            // AddNewProperty after pending schema changes are accepted. Any exception is swallowed
            // and reported as false.
            if (addMissing)
            {
#pragma warning disable CA1031
                try
                {
                    // The temporary definition is owned by this class, so AddNewProperty reads
                    // TYPE from this same table after adding the column.
                    PnPColumn col = new PnPColumn(propertyName, typeof(string), 255);
                    PnpTable.Database.AcceptSchemaChanges();
                    AddNewProperty(new ClassPropertyDefinition(this, col, false));
                    return true;
                }
                catch (Exception)
                {
                }
            }
            return false;
        }

        public bool IsPropertyNameInUse(string propName, bool checkExtensionColumn)
        {
            return this.IsPropertyNameInUse(PnpTable, propName, checkExtensionColumn);
        }

        protected bool IsPropertyNameInUse(PnPTable pnpTable, string propName, bool checkExtensionColumn)
        {
            // A local match counts as in use. The exception is that with checkExtensionColumn an
            // extension column returns false at once, without looking at derived tables.
            if (pnpTable.Columns.Contains(propName))
            {
                if (checkExtensionColumn && pnpTable.AllColumns[propName].IsExtensionColumn)
                {
                    // the extension column already exists at the first base class level.
                    return false;
                }

                return true;
            }
            else
            {
                PnPDatabase db = pnpTable.Database;
                // Otherwise each derived table is searched recursively. Names listed in
                // DerivedTables but absent from the database's Tables are skipped.
                foreach (string derivedTableName in pnpTable.DerivedTables)
                {
                    if (db.Tables.Contains(derivedTableName))
                    {
                        PnPTable derivedTable = db.Tables[derivedTableName];

                        if (this.IsPropertyNameInUse(derivedTable, propName, checkExtensionColumn))
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Removes the local attribute, after which IsAnnotationStyleInherited reads true.
        /// </summary>
        public void DeleteAnnotationStyleClassAttribute()
        {
            PnpTable.DeleteTableAttribute("AnnotationStyleName");
        }

        public void DeleteGraphicalStyleNameClassAttribute()
        {
            PnpTable.DeleteTableAttribute("GraphicalStyleName");
        }

        public void DeleteTagFormatNameClassAttribute()
        {
            PnpTable.DeleteTableAttribute("TagFormatName");
        }

        /// <summary>
        /// Substitution and SupportedStandards share BitwiseFlagValue, so this method and
        /// DeleteSupportedStandardsClassAttribute each remove both settings.
        /// </summary>
        public void DeleteSubstitutionClassAttribute()
        {
            PnpTable.DeleteTableAttribute("BitwiseFlagValue");
        }

        public void DeleteSupportedStandardsClassAttribute()
        {
            PnpTable.DeleteTableAttribute("BitwiseFlagValue");
        }

        public void DeleteHasFlowDirectionClassAttribute()
        {
            PnpTable.DeleteTableAttribute("HasFlowDirection");
        }

        /// <summary>
        /// Unlike the overload with checkExtensionColumn, this one counts extension columns as in
        /// use.
        /// </summary>
        public bool IsPropertyNameInUse(string propName)
        {
            return IsPropertyNameInUse(PnpTable, propName);
        }
        public StringCollection GetClassPath()
        {
            StringCollection classPath = new StringCollection();
            // Walks up while a base exists, inserting each name at the front, so the top class is
            // left out. For root A, B under A and C under B, C gives [B, C] and A gives an empty
            // path.
            for (IClassDefinition currClsDef = this; currClsDef.BaseClass != null; currClsDef = currClsDef.BaseClass)
            {
                classPath.Insert(0, currClsDef.Name);
            }
            return classPath;
        }

        /// <summary>
        /// Walks up the chain comparing names exactly. The class's own name does not count, and a
        /// class with no base returns false.
        /// </summary>
        public bool HasBaseClass(string className)
        {
            if (_baseClass == null)
            {
                return false;
            }
            else if (_baseClass.Name == className)
            {
                return true;
            }
            else
            {
                return _baseClass.HasBaseClass(className);
            }
        }

        /// <summary>
        /// Delegates to the table, so the answer follows the database's table hierarchy rather than
        /// the _baseClass chain.
        /// </summary>
        public bool IsKindOf(string className)
        {
            return PnpTable.IsKindOf(className);
        }

        public bool IsStandardSupported(StandardType stdType)
        {
            // Tests bits of SupportedStandards, whose bit 0 is always cleared. ISA_S5A_1984 passes
            // if bit 2 or bit 16 is set (mask 18), and each of the other listed standards tests a
            // single bit. Any other standard type returns true.
            uint valRetrieved = SupportedStandards;
            switch (stdType)
            {
                case StandardType.ISA_S5A_1984:
                    {
                        return ((valRetrieved & 18u) != 0);
                    }
                case StandardType.IEC_60534_8_3:
                    {
                        return ((valRetrieved & 4u) != 0);
                    }
                case StandardType.IEC_534_6:
                    {
                        return ((valRetrieved & 8u) != 0);
                    }
                case StandardType.IEC_534_2_1:
                    {
                        return ((valRetrieved & 2u) != 0);
                    }
                default:
                    {
                        return true;
                    }
            }
        }

        public bool IsControlValveClass()
        {
            return IsKindOf("ControlValve");
        }

        #endregion

        #region Internal Methods and Properties

        /// <summary>
        /// Retrieves display name for property without substitution. This method is overridden
        /// in piping subclass and it's used for the edition of data display grid.
        /// </summary>
        /// <param name="prop"></param>
        internal virtual string GetPropertyDisplayName(ClassPropertyDefinition prop)
        {
#pragma warning disable CA1031
            try
            {
                // Any exception while reading the column attribute falls back to the definition's
                // own DisplayName.
                return PnpTable.GetColumnAttribute(prop.Name, PnPDatabase.DisplayNameAttribute);
            }
            catch (Exception)
            {
                return prop.DisplayName;
            }
        }

        internal virtual string GetPropertyLocalizedDisplayName(ClassPropertyDefinition propDef)
        {
            string displayName = null;
            // The localization manager is optional. With no manager, or with a null or empty
            // result, the non-localized name is used; _db.IsPiping is passed to the lookup.
            if (_db.ProjectLocalizationManager != null)
            {
                displayName = _db.ProjectLocalizationManager.GetClassPropertyDisplayName(this.Name, propDef.Name, _db.IsPiping);
            }

            if (String.IsNullOrEmpty(displayName))
            {
                // as a fallback, just use the non-substituted (non-localized) name
                displayName = GetPropertyDisplayName(propDef);
            }

            return displayName;
        }

        internal string GetPropertyType(ClassPropertyDefinition propDef)
        {
            return PnpTable.GetColumnAttribute(propDef.Name, "TYPE");
        }

        internal bool GetPropertyReadOnlyFlag(ClassPropertyDefinition propDef)
        {
            // Only a stored value equal to True, ignoring case, gives true. A missing attribute or
            // any other text gives false.
            if (String.Equals(PnpTable.GetColumnAttribute(propDef.Name, "ISREADONLY"), bool.TrueString, StringComparison.InvariantCultureIgnoreCase))
            {
                return true;
            }
            return false;
        }

        internal void SetPropertyReadOnlyFlag(ClassPropertyDefinition propDef, bool readOnly)
        {
            // Writes True or False as text, the form the matching getter reads back.
            string val = readOnly ? bool.TrueString : bool.FalseString;
            PnpTable.SetColumnAttribute(propDef.Name, "ISREADONLY", val);
        }

        internal bool GetPropertyHiddenFlag(ClassPropertyDefinition propDef)
        {
            if (String.Equals(PnpTable.GetColumnAttribute(propDef.Name, "ISHIDDEN"), bool.TrueString, StringComparison.InvariantCultureIgnoreCase))
            {
                return true;
            }
            return false;
        }

        internal void SetPropertyHiddenFlag(ClassPropertyDefinition propDef, bool hidden)
        {
            string val = hidden ? bool.TrueString : bool.FalseString;
            PnpTable.SetColumnAttribute(propDef.Name, "ISHIDDEN", val);
        }

        internal void SetPropertyDisplayName(ClassPropertyDefinition propDef, string displayName)
        {
            PnpTable.SetColumnAttribute(propDef.Name, "DISPLAYNAME", displayName);
        }

        internal string GetPropertyDescription(ClassPropertyDefinition propDef)
        {
            return PnpTable.GetColumnAttribute(propDef.Name, "DESCRIPTION");
        }

        internal void SetPropertyDescription(ClassPropertyDefinition propDef, string description)
        {
            PnpTable.SetColumnAttribute(propDef.Name, "DESCRIPTION", description);
        }

        internal string GetPropertyDefaultValue(ClassPropertyDefinition propDef)
        {
            return PnpTable.GetColumnAttribute(propDef.Name, "VALUE");
        }

        internal void SetPropertyDefaultValue(ClassPropertyDefinition propDef, string value)
        {
            PnpTable.SetColumnAttribute(propDef.Name, "VALUE", value);
        }

        /// <summary>
        /// This and the other Is*Inherited column checks return true when the attribute is absent
        /// from this table's local attributes for that column.
        /// </summary>
        internal bool IsPropertyDescriptionInherited(ClassPropertyDefinition propDef)
        {
            return IsColumnAttributeInherited(propDef.Name, "DESCRIPTION");
        }

        internal bool IsPropertyHiddenAttributeInherited(ClassPropertyDefinition propDef)
        {
            return IsColumnAttributeInherited(propDef.Name, "ISHIDDEN");
        }

        internal bool IsPropertyReadOnlyInherited(ClassPropertyDefinition propDef)
        {
            return IsColumnAttributeInherited(propDef.Name, "ISREADONLY");
        }

        internal bool IsPropertyDefaultValueInherited(ClassPropertyDefinition propDef)
        {
            return IsColumnAttributeInherited(propDef.Name, "VALUE");
        }

        internal bool IsPropertySelectionListInherited(ClassPropertyDefinition propDef)
        {
            return IsColumnAttributeInherited(propDef.Name, "PICKLISTNAME");
        }

        internal bool IsPropertyDisplayNameAttributeInherited(ClassPropertyDefinition propDef)
        {
            return IsColumnAttributeInherited(propDef.Name, PnPDatabase.DisplayNameAttribute);
        }

        /// <summary>
        /// Visibility is decided by the database from the table name and the column's own name.
        /// </summary>
        internal bool IsPropertyUserVisible(ClassPropertyDefinition classPropertyDefinition)
        {
            return _db.IsColumnUserVisible(PnpTable.Name, classPropertyDefinition.Column.Name);
        }

        /// <summary>
        /// The Remove*Attribute methods delete the local column attribute, after which the matching
        /// Is*Inherited method reads true.
        /// </summary>
        internal void RemovePropertyDescriptionAttribute(ClassPropertyDefinition classPropertyDefinition)
        {
            PnpTable.DeleteColumnAttribute(classPropertyDefinition.Name, "DESCRIPTION");
        }

        internal void RemovePropertyHiddenAttribute(ClassPropertyDefinition classPropertyDefinition)
        {
            PnpTable.DeleteColumnAttribute(classPropertyDefinition.Name, "ISHIDDEN");
        }

        internal void RemovePropertyReadOnlyAttribute(ClassPropertyDefinition classPropertyDefinition)
        {
            PnpTable.DeleteColumnAttribute(classPropertyDefinition.Name, "ISREADONLY");
        }

        internal void RemovePropertyDefaultValueAttribute(ClassPropertyDefinition classPropertyDefinition)
        {
            PnpTable.DeleteColumnAttribute(classPropertyDefinition.Name, "VALUE");
        }

        internal void RemovePropertyPicklistAttribute(ClassPropertyDefinition classPropertyDefinition)
        {
            PnpTable.DeleteColumnAttribute(classPropertyDefinition.Name, "PICKLISTNAME");
        }

        /// <summary>
        /// Orders two classes by their position in the tree under rootClsDef. A null argument or
        /// equal names give 0.
        /// </summary>
        internal static int CompareTreePosition(IClassDefinition clsDef1, IClassDefinition clsDef2, IClassDefinition rootClsDef)
        {
            // Helps avoid nulls...
            if (clsDef1 == null || clsDef2 == null)
            {
                return 0;
            }

            // quick way to check this and clsDef2 are same classes.
            if (clsDef1.Name == clsDef2.Name)
            {
                return 0;
            }

            //Now we need to compare the paths and see which type comes up first
            StringCollection path1 = clsDef1.GetClassPath();
            // Paths leave out the top class, so index 0 holds a child of rootClsDef.
            StringCollection path2 = clsDef2.GetClassPath();
            bool Found = false;

            int currResult = 0;
            // At the first differing index, the common parent's sorted derived list decides: if
            // path1's name comes first the result is -1, if path2's comes first it is 1. For paths
            // [B, C] and [B, D], B's children are checked, and C listed before D gives -1.
            for (int i = 0, limit = Math.Min(path1.Count, path2.Count); i < limit; i++)
            {
                if (path1[i] == path2[i])
                {
                    continue;
                }

                IClassDefinition clsDef;
                if (i == 0)
                {
                    clsDef = rootClsDef;
                }
                else
                {
                    // The parent is found by name through a search from the root. Here i is at
                    // least 1, so path1[i - 1] exists and equals path2[i - 1].
                    clsDef = rootClsDef.GetDerivedClassDefinition(path1[i - 1]);
                }
                foreach (ClassDefinition classDef in clsDef.GetDerivedClasses())
                {
                    if (classDef.Name == path1[i])
                    {
                        currResult = -1;
                        break;
                    }
                    else if (classDef.Name == path2[i])
                    {
                        currResult = 1;
                        break;
                    }
                }
                // Found stays true even if neither name was among the derived classes, in which
                // case 0 is returned.
                Found = true;
                break;
            }

            if (Found == true)
            {
                return currResult;
            }

            // When one path is a prefix of the other, the shorter one (the ancestor) sorts first.
            // Equal lengths return 1.
            if (path1.Count < path2.Count)
            {
                return -1;
            }
            else
                return 1;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Returns true if the specified attribute is not defined locally on the specified column.
        /// </summary>
        /// <param name="colName"></param>
        /// <param name="attr"></param>
        /// <returns></returns>
        private bool IsColumnAttributeInherited(string colName, string attr)
        {
            // Names are compared ignoring case. An attribute missing locally counts as inherited
            // even if no base defines it either.
            StringCollection attrStr = PnpTable.GetColumnAttributeNamesLocal(colName);
            foreach (string attrName in attrStr)
            {
                if (string.Compare(attrName, attr, true) == 0)
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Returns true if the specified table attribute is not defined locally on this table.
        /// </summary>
        /// <param name="attr"></param>
        /// <returns></returns>
        private bool IsTableAttributeInherited(string attr)
        {
            StringCollection attrStr = PnpTable.GetTableAttributeNamesLocal();
            foreach (string attrName in attrStr)
            {
                if (string.Compare(attrName, attr, true) == 0)
                {
                    return false;
                }

            }
            return true;
        }

        /// <summary>
        /// Each derived level wraps the same column as an inherited property, then passes its own
        /// wrapper further down, through cached derived classes only.
        /// </summary>
        private void PropagateNewlyCreatedProperty(ClassPropertyDefinition propDef)
        {
            ClassPropertyDefinition tempProp = new ClassPropertyDefinition(this, propDef.Column, true);
            _properties.Add(tempProp);
            _allProperties.Add(tempProp);
            foreach (ClassDefinition clsDef in _derivedClasses)
            {
                clsDef.PropagateNewlyCreatedProperty(tempProp);
            }
        }

        /// <summary>
        /// Static variant without the extension-column exception: a local column, or a matching
        /// column in any derived table searched recursively, counts as in use.
        /// </summary>
        private static bool IsPropertyNameInUse(PnPTable pnpTable, string propName)
        {
            if (pnpTable.Columns.Contains(propName))
            {
                return true;
            }

            PnPDatabase pnpDatabase = pnpTable.Database;
            foreach (string derivedTableName in pnpTable.DerivedTables)
            {
                if (pnpDatabase.Tables.Contains(derivedTableName) && ClassDefinition.IsPropertyNameInUse(pnpDatabase.Tables[derivedTableName], propName))
                {
                    return true;
                }
            }
            return false;
        }

        private void RemovePropertyFromLists(string propertyName)
        {
            // The loops run backwards so RemoveAt does not shift items not yet visited. Every
            // entry with that name is removed from all three lists, compared case-sensitively.
            for (int i = _properties.Count - 1; i >= 0; i--)
            {
                if (string.Equals(_properties[i].Name, propertyName))
                {
                    _properties.RemoveAt(i);
                }
            }
            for (int i = _extensionProperties.Count - 1; i >= 0; i--)
            {
                if (string.Equals(_extensionProperties[i].Name, propertyName))
                {
                    _extensionProperties.RemoveAt(i);
                }
            }
            for (int i = _allProperties.Count - 1; i >= 0; i--)
            {
                if (string.Equals(_allProperties[i].Name, propertyName))
                {
                    _allProperties.RemoveAt(i);
                }
            }
        }

        #endregion

        #region Private Members
        // A list of local properties
        private readonly List<IClassPropertyDefinition> _properties = new List<IClassPropertyDefinition>();

        // A list of local extenstion properties
        private readonly List<IClassPropertyDefinition> _extensionProperties = new List<IClassPropertyDefinition>();

        // A list of all the properties in local properties and extension properties
        private readonly List<IClassPropertyDefinition> _allProperties = new List<IClassPropertyDefinition>();

        // List of derived classes
        private readonly List<IClassDefinition> _derivedClasses = new List<IClassDefinition>();

        #endregion

        #region Public Members

        /// <summary>
        /// Underlying Plant Database table.
        /// </summary>
        protected PnPTable PnpTable
        {
            get
            {
                return _pnpTable;
            }
            set { _pnpTable = value; }
        }

        #endregion

        #region Logging

        /// <summary>
        /// Fetches the logger from LogHelper on each access.
        /// </summary>
        private static ILog Log
        {
            get { return LogHelper.Log(); }
        }

        #endregion

        #region Identifier GUID Management

        private Guid _categoryGuid;

        /// <summary>
        /// Static and shared by all instances and databases, with keys of the form DbId.TableName.
        /// </summary>
        private static Dictionary<string, Guid> _tableGuids;

        public static Guid GetTableGuid(PnPTable table)
        {
            //The category GUID is not persistent. It is only used for runtime purpose.
            //We store the GUIDs in a dictionary so we are sure to get the same GUIDs for a given
            //pnpTable.

            if (_tableGuids == null)
                _tableGuids = new Dictionary<string, Guid>();

            Guid result;
            // The database id is part of the key, so tables with the same name in different
            // databases get different GUIDs. Within one process a repeated call returns the first
            // GUID, so two definitions built for the same table share one Identifier.
            String tableIdentifier = String.Format("{0}.{1}", table.Database.DbId, table.Name);
            if (_tableGuids.ContainsKey(tableIdentifier))
            {
                result = _tableGuids[tableIdentifier];
            }
            else
            {
                // Created on the first request for a key and never removed from the cache.
                result = Guid.NewGuid();
                _tableGuids[tableIdentifier] = result;
            }
            return result;
        }

        #endregion

        #region IPlantDB

        /// <summary>
        /// Parent definition to efficiently walk object definition hierarchy during prototype resolution.
        /// </summary>
        [XmlIgnore]
        public IClassDefinition ParentDefinition { get { return _parentDefinition; } set { _parentDefinition = value; } }
        private IClassDefinition _parentDefinition = null;

        /// <summary>
        /// True if this object definition is hidden, due to the existence of a derived type, in UI.
        /// </summary>
        [XmlIgnore]
        public bool IsBaseHidden { get; set; } = false;

        /// <summary>
        /// True if parent class is not usable, either by child'ness or inheritance.
        /// </summary>
        [XmlIgnore]
        public bool IsChildHidden
        {
            get
            {
                bool res = false;

                // Walks up ParentDefinition and returns true if any ancestor on that chain has
                // IsBaseHidden set. With no parent it is false, and this class's own IsBaseHidden
                // does not count.
                if (null != this.ParentDefinition)
                    res = this.ParentDefinition.IsBaseHidden || this.ParentDefinition.IsChildHidden;

                return res;
            }
        }

        /// <summary>
        /// True if this class definition represents a custom class.
        /// </summary>
        [XmlIgnore]
        public bool IsCustomClass { get { return ClassDefinitionType.Custom == this.ClassDefinitionType; } }

        /// <summary>
        /// True if this class definition represents a custom folder.
        /// </summary>
        [XmlIgnore]
        public bool IsCustomFolder { get { return ClassDefinitionType.Folder == this.ClassDefinitionType; } }

        #endregion

        #region  PlantDB

        /// <summary>
        /// Object definition type
        /// </summary>
        [XmlIgnore]
        public ClassDefinitionType ClassDefinitionType { get { return ClassDefinitionType.Table; } }

        /// <summary>
        /// Definition specific identifier
        /// </summary>
        [XmlIgnore]
        public string ClassIdentifier { get { return Name; } }

        /// <summary>
        /// Definition types that can be defined as a custom object.
        /// </summary>
        [XmlIgnore]
        public CustomObjectType CustomObjectType { get; } = CustomObjectType.PlantDBTree;

        /// <summary>
        /// Getter/setter for collection of custom objects within definition.
        /// </summary>
        [XmlIgnore]
        public List<ICustomObject> CustomObjectCollection { get { return null; } set { } }

        /// <summary>
        /// True if <see cref="ICustomObject"/> collection (<see cref="CustomObjectCollection"/>) is not empty.
        /// </summary>
        [XmlIgnore]
        public bool HasCustomObjects { get { return false; } }

        /// <summary>
        /// Descending hierarchical key from base type (servicable to sort, bind UI with, etc.)
        /// </summary>
        [XmlIgnore]
        public string SortKey { get { return (null != BaseClass) ? String.Format("{0}.{1}", BaseClass.SortKey, this.Name) : this.Name; } }

        #endregion

        #region Ancestry

        /// <summary>
        /// False where this definition is a computed item, that can only be produced as a combination, eg, a combination of
        /// <list type="bullet">
        ///     <item> <description> One or more ancestors. </description></item>
        ///     <item> <description> One or more <see cref="IClassDefinition"/>. </description></item>
        /// </list>
        /// </summary>
        [XmlIgnore]
        public bool IsClassVisibleInTree { get; set; } = true;

        #endregion

        #region ToString

        /// <summary>
        /// Diagnostic text with the class name, base class name, custom object type and property counts.
        /// </summary>
        public override string ToString() { return $"{base.ToString()}: <{this.Name}> <{this.BaseClass?.Name}>, CustomObjectType: <{this.CustomObjectType}>, AllProperties: {this.AllProperties?.Count ?? 0}, Properties: {this.Properties?.Count ?? 0}, ExtensionProperties: {this.ExtensionProperties?.Count ?? 0}"; }

        #endregion

    }
}
