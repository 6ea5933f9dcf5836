// Stand-in for SharePoint 2010's field-type registry: not SharePoint. As SharePoint does, it reads
// the fldtypes_*.xml files (here from the XML folder under the application's folder) and creates, for
// a field's Type, the class their FieldTypeClass names; built-in types get the stand-in's classes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    internal static class SPFieldTypes
    {
        private sealed class FieldTypeDefinition
        {
            public string ParentType;
            public string FieldTypeClass;
        }

        private static readonly Lazy<Dictionary<string, FieldTypeDefinition>> Custom = new Lazy<Dictionary<string, FieldTypeDefinition>>(Load);

        private static Dictionary<string, FieldTypeDefinition> Load()
        {
            Dictionary<string, FieldTypeDefinition> types = new Dictionary<string, FieldTypeDefinition>();
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "XML");
            if (!Directory.Exists(folder)) return types;
            foreach (string file in Directory.GetFiles(folder, "fldtypes_*.xml"))
            {
                foreach (XElement fieldType in XElement.Load(file).Elements("FieldType"))
                {
                    Dictionary<string, string> values = new Dictionary<string, string>();
                    foreach (XElement field in fieldType.Elements("Field")) values[(string)field.Attribute("Name")] = field.Value.Trim();
                    string parent, typeClass;
                    values.TryGetValue("ParentType", out parent);
                    values.TryGetValue("FieldTypeClass", out typeClass);
                    types[values["TypeName"]] = new FieldTypeDefinition { ParentType = parent, FieldTypeClass = typeClass };
                }
            }
            return types;
        }

        /// <summary>The built-in type a type name stands for: its own, or its parent type's for a custom type.</summary>
        internal static SPFieldType BaseType(string typeName)
        {
            SPFieldType type;
            FieldTypeDefinition definition;
            if (typeName == "LookupMulti") return SPFieldType.Lookup;
            if (typeName != null && Enum.TryParse(typeName, out type)) return type;
            if (typeName != null && Custom.Value.TryGetValue(typeName, out definition)) return BaseType(definition.ParentType);
            return SPFieldType.Invalid;
        }

        /// <summary>A field of the class for its type, built on the schema its collection holds for the name.</summary>
        internal static SPField Create(SPFieldCollection fields, string typeName, string fieldName)
        {
            FieldTypeDefinition definition;
            if (Custom.Value.TryGetValue(typeName, out definition) && !string.IsNullOrEmpty(definition.FieldTypeClass))
                return (SPField)Activator.CreateInstance(Type.GetType(definition.FieldTypeClass, true), fields, fieldName);
            switch (BaseType(typeName))
            {
                case SPFieldType.Text: return new SPFieldText(fields, fieldName);
                case SPFieldType.Number: return new SPFieldNumber(fields, fieldName);
                case SPFieldType.Boolean: return new SPFieldBoolean(fields, fieldName);
                case SPFieldType.DateTime: return new SPFieldDateTime(fields, fieldName);
                case SPFieldType.Choice: return new SPFieldChoice(fields, fieldName);
                case SPFieldType.MultiChoice: return new SPFieldMultiChoice(fields, fieldName);
                case SPFieldType.Calculated: return new SPFieldCalculated(fields, fieldName);
                case SPFieldType.Computed: return new SPFieldComputed(fields, fieldName);
                case SPFieldType.User: return new SPFieldUser(fields, fieldName);
                case SPFieldType.Lookup: return new SPFieldLookup(fields, fieldName);
                default: return new SPField(fields, fieldName);
            }
        }
    }
}
