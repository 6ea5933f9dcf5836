// Stand-in for SharePoint 2010's field-type registry: not SharePoint. As SharePoint does, it reads
// the fldtypes_*.xml files (here from the XML folder under the application's folder) and creates, for
// a field's Type, the class their FieldTypeClass names; built-in types get the stand-in's classes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    internal static class SPFieldTypes
    {
        private static readonly Lazy<Dictionary<string, SPFieldTypeDefinition>> Custom = new Lazy<Dictionary<string, SPFieldTypeDefinition>>(Load);

        /// <summary>The field types of the fldtypes files.</summary>
        internal static SPFieldTypeDefinitionCollection Definitions { get { return new SPFieldTypeDefinitionCollection(Custom.Value); } }

        private static Dictionary<string, SPFieldTypeDefinition> Load()
        {
            Dictionary<string, SPFieldTypeDefinition> types = new Dictionary<string, SPFieldTypeDefinition>();
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "XML");
            if (!Directory.Exists(folder)) return types;
            foreach (string file in Directory.GetFiles(folder, "fldtypes_*.xml"))
            {
                foreach (XElement fieldType in XElement.Load(file).Elements("FieldType"))
                {
                    Dictionary<string, string> values = new Dictionary<string, string>();
                    foreach (XElement field in fieldType.Elements("Field")) values[(string)field.Attribute("Name")] = field.Value.Trim();
                    string parent, typeClass, displayName, editor, creatable;
                    values.TryGetValue("ParentType", out parent);
                    values.TryGetValue("FieldTypeClass", out typeClass);
                    values.TryGetValue("TypeDisplayName", out displayName);
                    values.TryGetValue("FieldEditorUserControl", out editor);
                    values.TryGetValue("UserCreatable", out creatable);
                    types[values["TypeName"]] = new SPFieldTypeDefinition
                    {
                        TypeName = values["TypeName"], ParentType = parent, FieldTypeClass = typeClass, TypeDisplayName = displayName,
                        FieldEditorUserControl = editor, UserCreatable = creatable == "TRUE",
                    };
                }
            }
            return types;
        }

        /// <summary>The built-in type a type name stands for: its own, or its parent type's for a custom type.</summary>
        internal static SPFieldType BaseType(string typeName)
        {
            SPFieldType type;
            SPFieldTypeDefinition definition;
            // Only "LookupMulti" is mapped to a built-in type here. "UserMulti" fails the enum
            // parse and gives Invalid unless a fldtypes file defines it, whereas SharePoint
            // reports User for it.
            if (typeName == "LookupMulti") return SPFieldType.Lookup;
            if (typeName != null && Enum.TryParse(typeName, out type)) return type;
            if (typeName != null && Custom.Value.TryGetValue(typeName, out definition)) return BaseType(definition.ParentType);
            return SPFieldType.Invalid;
        }

        /// <summary>A field of the class for its type, built on the schema its collection holds for the name.</summary>
        internal static SPField Create(SPFieldCollection fields, string typeName, string fieldName)
        {
            SPFieldTypeDefinition definition;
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
                // Note, URL, Currency, Integer and the other unlisted built-in types all get the
                // plain SPField class in this stub. SharePoint gives them their own classes, such
                // as SPFieldMultiLineText, SPFieldUrl and SPFieldCurrency.
                default: return new SPField(fields, fieldName);
            }
        }
    }

    /// <summary>A field type of a fldtypes file.</summary>
    public class SPFieldTypeDefinition
    {
        public string TypeName { get; internal set; }
        public string TypeDisplayName { get; internal set; }
        public string ParentType { get; internal set; }
        public string FieldTypeClass { get; internal set; }
        public string FieldEditorUserControl { get; internal set; }
        public bool UserCreatable { get; internal set; }
    }

    public class SPFieldTypeDefinitionCollection : IEnumerable
    {
        private readonly Dictionary<string, SPFieldTypeDefinition> _types;

        internal SPFieldTypeDefinitionCollection(Dictionary<string, SPFieldTypeDefinition> types) { _types = types; }

        public SPFieldTypeDefinition this[string typeName] { get { SPFieldTypeDefinition type; return _types.TryGetValue(typeName, out type) ? type : null; } }

        public IEnumerator GetEnumerator() { return _types.Values.GetEnumerator(); }
    }
}
