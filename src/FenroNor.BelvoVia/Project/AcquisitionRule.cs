/*
 * Describes one acquisition rule: its name, target class, column, two flags and an operator saying
 * where the value comes from. A rule is built either from given values or from an XML element.
 * Parsing reads fixed child elements and throws a bare ArgumentException when any is missing. The
 * operator element's xsi:type attribute then selects one of four RuleOperator kinds, and each kind
 * reads its own child elements. Every field is readonly, so a rule never changes after
 * construction.
 */
using System;
using System.Xml;

using FenroNor.BelvoViaCommon;
using FenroNor.AcPlantCommon;

namespace FenroNor.BelvoVia.Project
{
  /// <summary>
  /// This class holds the parameters of the acquisition rule.
  /// </summary>
  public class AcquisitionRule : IAcquisitionRule
  {
    #region Members
    /// <summary>
    /// Each is set once in a constructor and exposed through the read-only properties below.
    /// </summary>
    readonly string m_name;
    readonly string m_className;
    readonly string m_columnName;
    readonly bool m_initializeOnly;
    readonly bool m_notOverridable;
    readonly RuleOperator.Operator m_operator;

    /// <summary>
    /// These are relative XPaths: the first six are evaluated against the rule element and the rest
    /// against its Operator element, and ColumnName is used at both levels.
    /// </summary>
    private const string NameXPath = "./Name";
    /// <summary>
    /// XPath matching is case-sensitive, so the rule's child element must be spelled Classname, not
    /// ClassName.
    /// </summary>
    private const string ClassNameXPath = "./Classname";
    private const string ColumnNameXPath = "./ColumnName";
    private const string TableNameXPath = "./TableName";
    private const string InitializeOnlyXPath = "./InitializeOnly";
    private const string NotOverridableXPath = "./NotOverridable";
    private const string OperatorXPath = "./Operator";
    private const string CategoryNameXPath = "./CategoryName";
    private const string PropertyNameXPath = "./PropertyName";
    private const string RelationshipTypeNameXPath = "./RelationshipTypeName";
    private const string SourceRoleXPath = "./SourceRole";
    private const string TargetRoleXPath = "./TargetRole";

    /// <summary>
    /// These xsi:type values select the operator kind and are compared exactly, including case.
    /// </summary>
    private const string PnPAnyRelatedTableColumn = "PnPAnyRelatedTableColumn";
    private const string PnPRelatedTableColumn = "PnPRelatedTableColumn";
    private const string PnPDrawingProperty = "PnPDrawingProperty";
    private const string PnPProjectProperty = "PnPProjectProperty";
    #endregion

    /// <summary>
    /// Each required child is looked up and checked before use, and a missing one throws
    /// ArgumentException. If several elements match a path, SelectSingleNode uses the first, and
    /// children the rule does not name are ignored.
    /// </summary>
    internal AcquisitionRule(XmlNode node)
    {
      // Get the acquisition rule name
      XmlNode nameNode = node.SelectSingleNode(NameXPath);
      if (nameNode is null)
      {
        throw new ArgumentException();
      }

      m_name = nameNode.InnerText;

      // Get the classname
      XmlNode classNameNode = node.SelectSingleNode(ClassNameXPath);
      if (classNameNode is null)
      {
        throw new ArgumentException();
      }

      m_className = classNameNode.InnerText;

      // Get the acquisition rule column name
      XmlNode columnNameNode = node.SelectSingleNode(ColumnNameXPath);
      if (columnNameNode is null)
      {
        throw new ArgumentException();
      }

      m_columnName = columnNameNode.InnerText;

      // Get the InitializeOnly flag
      XmlNode initializeOnlyNode = node.SelectSingleNode(InitializeOnlyXPath);
      if (initializeOnlyNode is null)
      {
        throw new ArgumentException();
      }

      // Boolean.Parse accepts True or False in any case, with surrounding whitespace trimmed, and
      // throws FormatException for anything else, including an empty element.
      m_initializeOnly = Boolean.Parse(initializeOnlyNode.InnerText);

      // Is acquisition rule overridable by related rule?
      XmlNode notOverridableNode = node.SelectSingleNode(NotOverridableXPath);
      if (notOverridableNode is null)
      {
        throw new ArgumentException();
      }

      m_notOverridable = Boolean.Parse(notOverridableNode.InnerText);

      // Get the acquisition rule operator
      XmlNode operatorNode = node.SelectSingleNode(OperatorXPath);
      // An Operator element without attributes is rejected, because its type attribute is what
      // picks the operator class.
      if (operatorNode is null || operatorNode.Attributes is null)
      {
        throw new ArgumentException();
      }

      m_operator = ParseOperatorNode(operatorNode);
    }

    /// <summary>
    /// Stores the values exactly as given, with no checks, so null names or a null operator are
    /// kept.
    /// </summary>
    public AcquisitionRule(string name, string className, string columnName, bool initializeOnly, bool notOverridable, RuleOperator.Operator op)
    {
      m_name = name;
      m_className = className;
      m_columnName = columnName;
      m_initializeOnly = initializeOnly;
      m_notOverridable = notOverridable;
      m_operator = op;
    }

    #region Properties
    public string Name => m_name;

    public string ClassName => m_className;

    public string ColumnName => m_columnName;

    public bool InitializeOnly => m_initializeOnly;

    public bool NotOverridable => m_notOverridable;

    public RuleOperator.Operator Operator => m_operator;
    #endregion

    #region Helper methods
    // Parses the node to see what type of operator the acquisition rule uses and creates the appropriate type of operator.
    private static RuleOperator.Operator ParseOperatorNode(XmlNode operatorNode)
    {
      RuleOperator.Operator op = null;

      if (operatorNode.Attributes is null)
      {
        throw new ArgumentException();
      }

      // The lookup goes by qualified name, so the attribute must literally use the xsi prefix; the
      // same namespace bound to another prefix does not match.
      XmlAttribute typeAttribute = operatorNode.Attributes["xsi:type"];
      if (typeAttribute is null)
      {
        throw new ArgumentException();
      }

      string type = typeAttribute.InnerText;

      string tableName;
      string columnName;
      // Each kind reads different children of the Operator element. Both table-column kinds need
      // TableName and ColumnName, and the related one also needs RelationshipTypeName, SourceRole
      // and TargetRole. Both property kinds need CategoryName and PropertyName. Any other type
      // value throws.
      switch (type)
      {
        case PnPAnyRelatedTableColumn:
          ParseTableColumnName(operatorNode, out tableName, out columnName);
          op = new RuleOperator.AnyRelatedTableColumnOperator(tableName, columnName);
          break;
        case PnPRelatedTableColumn:
          string relationshipName;
          string sourceRole;
          string targetRole;

          // The relationship elements are read before table and column, so when several are
          // missing, the relationship check throws first.
          ParseRelationshipInfo(operatorNode, out relationshipName, out sourceRole, out targetRole);
          ParseTableColumnName(operatorNode, out tableName, out columnName);
          op = new RuleOperator.RelatedTableColumnOperator(relationshipName, sourceRole, targetRole, tableName, columnName);
          break;
        case PnPDrawingProperty:
          string categoryName;
          string propertyName;

          ParseCategoryPropertyName(operatorNode, out categoryName, out propertyName);
          op = new RuleOperator.DrawingPropertyOperator(categoryName, propertyName);
          break;
        case PnPProjectProperty:
          string categoryName1;
          string propertyName1;

          ParseCategoryPropertyName(operatorNode, out categoryName1, out propertyName1);
          op = new RuleOperator.ProjectPropertyOperator(categoryName1, propertyName1);
          break;
        default:
          throw new ArgumentException();
      }

      return op;
    }

    // Parses node to retrieve the relationship name, source role, and target role.
    private static void ParseRelationshipInfo(XmlNode operatorNode, out string relationshipName, out string sourceRole, out string targetRole)
    {
      XmlNode relationshipNode = operatorNode.SelectSingleNode(RelationshipTypeNameXPath);
      if (relationshipNode is null)
      {
        throw new ArgumentException();
      }

      // An empty element gives an empty InnerText, which is accepted; only an absent element
      // throws.
      relationshipName = relationshipNode.InnerText;

      XmlNode sourceRoleNode = operatorNode.SelectSingleNode(SourceRoleXPath);
      if (sourceRoleNode is null)
      {
        throw new ArgumentException();
      }

      sourceRole = sourceRoleNode.InnerText;

      XmlNode targetRoleNode = operatorNode.SelectSingleNode(TargetRoleXPath);
      if (targetRoleNode is null)
      {
        throw new ArgumentException();
      }

      targetRole = targetRoleNode.InnerText;
    }

    // Parses node to retrieve the name of a related table and its column.
    private static void ParseTableColumnName(XmlNode operatorNode, out string tableName, out string columnName)
    {
      XmlNode tableNode = operatorNode.SelectSingleNode(TableNameXPath);
      if (tableNode is null)
      {
        throw new ArgumentException();
      }

      tableName = tableNode.InnerText;

      // This is the Operator element's own ColumnName child, separate from the rule's ColumnName
      // that the constructor reads.
      XmlNode columnNode = operatorNode.SelectSingleNode(ColumnNameXPath);
      if (columnNode is null)
      {
        throw new ArgumentException();
      }

      columnName = columnNode.InnerText;
    }

    // Parses node to retrieve the name of a drawing property's category and name.
    private static void ParseCategoryPropertyName(XmlNode operatorNode, out string category, out string property)
    {
      XmlNode categoryNode = operatorNode.SelectSingleNode(CategoryNameXPath);
      if (categoryNode is null)
      {
        throw new ArgumentException();
      }

      category = categoryNode.InnerText;

      XmlNode propertyNode = operatorNode.SelectSingleNode(PropertyNameXPath);
      if (propertyNode is null)
      {
        throw new ArgumentException();
      }

      property = propertyNode.InnerText;
    }
    #endregion
  }
}
