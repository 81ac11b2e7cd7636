namespace FenroNor.BelvoViaCommon
{
    /// <summary>
    /// The operators of an acquisition rule: where the rule takes a class property's value from.
    /// </summary>
    public class RuleOperator
    {
        /// <summary>An acquisition rule's operator.</summary>
        public abstract class Operator
        {
        }

        /// <summary>The value of a column of a table related by any relationship.</summary>
        public class AnyRelatedTableColumnOperator : Operator
        {
            public AnyRelatedTableColumnOperator(string tableName, string columnName)
            {
                TableName = tableName;
                ColumnName = columnName;
            }

            public string TableName { get; }

            public string ColumnName { get; }
        }

        /// <summary>The value of a column of a table related by the given relationship type and roles.</summary>
        public class RelatedTableColumnOperator : Operator
        {
            public RelatedTableColumnOperator(string relationshipTypeName, string sourceRole, string targetRole, string tableName, string columnName)
            {
                RelationshipTypeName = relationshipTypeName;
                SourceRole = sourceRole;
                TargetRole = targetRole;
                TableName = tableName;
                ColumnName = columnName;
            }

            public string RelationshipTypeName { get; }

            public string SourceRole { get; }

            public string TargetRole { get; }

            public string TableName { get; }

            public string ColumnName { get; }
        }

        /// <summary>The value of a property of the object's drawing.</summary>
        public class DrawingPropertyOperator : Operator
        {
            public DrawingPropertyOperator(string categoryName, string propertyName)
            {
                CategoryName = categoryName;
                PropertyName = propertyName;
            }

            public string CategoryName { get; }

            public string PropertyName { get; }
        }

        /// <summary>The value of a property of the project.</summary>
        public class ProjectPropertyOperator : Operator
        {
            public ProjectPropertyOperator(string categoryName, string propertyName)
            {
                CategoryName = categoryName;
                PropertyName = propertyName;
            }

            public string CategoryName { get; }

            public string PropertyName { get; }
        }
    }
}
