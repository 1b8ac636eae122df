/*
 * Describes one work item field: its display name, reference name, type name and a list of allowed
 * values. The value list starts empty for callers to fill.
 */
using System.Collections.Generic;

namespace DiscoveryUtilityUI.Model
{
    class FieldDefinitionDetail
    {
        string fieldName;
        string fieldRefName;
        string fieldType;
        List<string> valueList;

        /// <summary>
        /// The parameters come in the order name, type, reference name, which differs from the
        /// order the fields are declared in.
        /// </summary>
        public FieldDefinitionDetail(string fieldName, string fieldType, string fieldRefName)
        {
            this.fieldName = fieldName;
            this.fieldType = fieldType;
            // Created here so ValueList is never null unless a caller assigns null through the
            // setter.
            this.valueList = new List<string>();
            this.fieldRefName = fieldRefName;
        }

        public string FieldName { get => fieldName; set => fieldName = value; }
        public string FieldReferenceName { get => fieldRefName; set => fieldRefName = value; }
        public string FieldType { get => fieldType; set => fieldType = value; }
        public List<string> ValueList { get => valueList; set => valueList = value; }
    }
}
