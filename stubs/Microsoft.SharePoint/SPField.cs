// Stand-in for SharePoint 2010's fields and field values (Microsoft.SharePoint): not SharePoint,
// only the types and members this project calls. A field keeps its schema as a <Field> element;
// its properties read and write that element's attributes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Web;
using System.Xml;
using Microsoft.SharePoint.WebControls;

namespace Microsoft.SharePoint
{
    public enum SPFieldType
    {
        Invalid = 0, Integer = 1, Text = 2, Note = 3, DateTime = 4, Counter = 5, Choice = 6, Lookup = 7,
        Boolean = 8, Number = 9, Currency = 10, URL = 11, Computed = 12, Threading = 13, Guid = 14,
        MultiChoice = 15, GridChoice = 16, Calculated = 17, File = 18, Attachments = 19, User = 20,
        Recurrence = 21, CrossProjectLink = 22, ModStat = 23, Error = 24, ContentTypeId = 25,
        PageSeparator = 26, ThreadIndex = 27, WorkflowStatus = 28, AllDayEvent = 29, WorkflowEventType = 30
    }

    [Flags]
    public enum SPAddFieldOptions
    {
        Default = 0, AddToDefaultContentType = 1, AddToNoContentType = 2, AddToAllContentTypes = 4,
        AddFieldInternalNameHint = 8, AddFieldToDefaultView = 16, AddFieldCheckDisplayName = 32
    }

    public enum SPRelationshipDeleteBehavior { None = 0, Cascade = 1, Restrict = 2 }

    public class SPField
    {
        private readonly XmlDocument _doc = new XmlDocument();
        private SPFieldCollection _fields;

        /// <summary>A field on the schema its collection holds for the name, or a new one of that name.</summary>
        public SPField(SPFieldCollection fields, string fieldName)
        {
            _fields = fields;
            string schema = fields == null ? null : fields.SchemaOf(fieldName);
            if (schema != null)
            {
                _doc.LoadXml(schema);
                return;
            }
            _doc.LoadXml("<Field />");
            Element.SetAttribute("Name", fieldName);
            Element.SetAttribute("StaticName", fieldName);
            Element.SetAttribute("DisplayName", fieldName);
        }

        public SPField(SPFieldCollection fields, string typeName, string displayName)
        {
            _fields = fields;
            _doc.LoadXml("<Field />");
            Element.SetAttribute("Type", typeName);
            Element.SetAttribute("DisplayName", displayName);
        }

        internal XmlElement Element { get { return _doc.DocumentElement; } }

        internal string Attr(string name) { return Element.HasAttribute(name) ? Element.GetAttribute(name) : null; }

        internal void SetAttr(string name, string value)
        {
            if (value == null) Element.RemoveAttribute(name); else Element.SetAttribute(name, value);
        }

        internal bool BoolAttr(string name) { return string.Equals(Attr(name), "TRUE", StringComparison.OrdinalIgnoreCase); }

        internal void SetBoolAttr(string name, bool value) { SetAttr(name, value ? "TRUE" : "FALSE"); }

        internal SPFieldCollection Collection { get { return _fields; } set { _fields = value; } }

        public Guid Id
        {
            get { string id = Attr("ID"); return string.IsNullOrEmpty(id) ? Guid.Empty : new Guid(id); }
            internal set { SetAttr("ID", value.ToString("B")); }
        }

        public string InternalName { get { return Attr("Name"); } internal set { SetAttr("Name", value); SetAttr("StaticName", value); } }
        public string Title { get { return Attr("DisplayName"); } set { SetAttr("DisplayName", value); } }
        public string TypeAsString { get { return Attr("Type"); } }
        public string Group { get { return Attr("Group"); } set { SetAttr("Group", value); } }
        public string Direction { get { return Attr("Direction") ?? "none"; } set { SetAttr("Direction", value); } }
        public string RelatedField { get { return Attr("RelatedField"); } set { SetAttr("RelatedField", value); } }
        public bool Required { get { return BoolAttr("Required"); } set { SetBoolAttr("Required", value); } }
        public bool Hidden { get { return BoolAttr("Hidden"); } set { SetBoolAttr("Hidden", value); } }
        public bool ReadOnlyField { get { return BoolAttr("ReadOnly"); } set { SetBoolAttr("ReadOnly", value); } }
        public bool Sealed { get { return BoolAttr("Sealed"); } set { SetBoolAttr("Sealed", value); } }
        public bool Indexed { get { return BoolAttr("Indexed"); } set { SetBoolAttr("Indexed", value); } }

        public string DefaultValue
        {
            get { XmlNode node = Element.SelectSingleNode("Default"); return node == null ? null : node.InnerText; }
            set
            {
                XmlNode node = Element.SelectSingleNode("Default");
                if (value == null) { if (node != null) Element.RemoveChild(node); return; }
                if (node == null) node = Element.AppendChild(_doc.CreateElement("Default"));
                node.InnerText = value;
            }
        }

        /// <summary>The field type by its base type: a custom type reports the type it derives from.</summary>
        public SPFieldType Type
        {
            get { return SPFieldTypes.BaseType(TypeAsString); }
            set { SetAttr("Type", value.ToString()); }
        }

        public string AuthoringInfo { get { return string.Empty; } }

        public SPList ParentList { get { return _fields == null ? null : _fields.List; } }

        public virtual string SchemaXml
        {
            get { return Element.OuterXml; }
            set
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(value);
                XmlElement field = doc.DocumentElement.Name == "Field" ? doc.DocumentElement : (XmlElement)doc.DocumentElement.SelectSingleNode("Field");
                _doc.RemoveAll();
                _doc.AppendChild(_doc.ImportNode(field, true));
            }
        }

        /// <summary>Custom properties live in the schema, each with its CLR type, as SharePoint keeps them.</summary>
        private XmlElement CustomProperty(string propertyName, bool create)
        {
            XmlElement properties = (XmlElement)Element.SelectSingleNode("Customization/ArrayOfProperty");
            if (properties == null && create)
            {
                XmlElement customization = (XmlElement)Element.SelectSingleNode("Customization") ?? (XmlElement)Element.AppendChild(_doc.CreateElement("Customization"));
                properties = (XmlElement)customization.AppendChild(_doc.CreateElement("ArrayOfProperty"));
            }
            if (properties == null) return null;
            foreach (XmlElement property in properties.SelectNodes("Property"))
                if (property["Name"] != null && property["Name"].InnerText == propertyName) return property;
            if (!create) return null;
            XmlElement added = (XmlElement)properties.AppendChild(_doc.CreateElement("Property"));
            added.AppendChild(_doc.CreateElement("Name")).InnerText = propertyName;
            added.AppendChild(_doc.CreateElement("Value"));
            return added;
        }

        public object GetCustomProperty(string propertyName)
        {
            XmlElement property = CustomProperty(propertyName, false);
            if (property == null) return null;
            XmlElement value = property["Value"];
            return Convert.ChangeType(value.InnerText, System.Type.GetType(value.GetAttribute("Type")), CultureInfo.InvariantCulture);
        }

        public void SetCustomProperty(string propertyName, object propertyValue)
        {
            XmlElement property = CustomProperty(propertyName, propertyValue != null);
            if (propertyValue == null)
            {
                if (property != null) property.ParentNode.RemoveChild(property);
                return;
            }
            property["Value"].SetAttribute("Type", propertyValue.GetType().FullName);
            property["Value"].InnerText = Convert.ToString(propertyValue, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Every field turns its value into text with ToString here; no subclass in this stub
        /// overrides it except the lookup field. SharePoint's typed fields format their own values,
        /// so a Boolean field there shows "Yes" or "No".
        /// </summary>
        public virtual string GetFieldValueAsText(object value) { return value == null ? string.Empty : value.ToString(); }
        public virtual string GetFieldValueAsHtml(object value) { return HttpUtility.HtmlEncode(GetFieldValueAsText(value)); }
        public virtual string GetValidatedString(object value) { return value == null ? null : value.ToString(); }
        /// <summary>
        /// Every field here returns the raw DefaultValue string and reports string as its value
        /// type, because no subclass in this stub overrides either member. In SharePoint, number,
        /// Boolean and date fields report and return their own CLR types, such as double, bool and
        /// DateTime.
        /// </summary>
        public virtual object DefaultValueTyped { get { return DefaultValue; } }
        public virtual Type FieldValueType { get { return typeof(string); } }
        public virtual BaseFieldControl FieldRenderingControl
        {
            get { return Type == SPFieldType.Text ? new TextField { FieldName = InternalName } : null; }
        }

        public virtual void OnAdded(SPAddFieldOptions op) { }
        public virtual void OnUpdated() { }

        public virtual void Update()
        {
            if (_fields != null) _fields.Replace(this);
            OnUpdated();
        }

        /// <summary>
        /// No Sealed or read-only check is made before the field leaves its collection, whereas
        /// SharePoint throws when asked to delete a sealed field.
        /// </summary>
        public void Delete()
        {
            if (_fields != null) _fields.Remove(this);
        }
    }

    public class SPFieldLookup : SPField
    {
        public SPFieldLookup(SPFieldCollection fields, string fieldName) : base(fields, fieldName) { }
        public SPFieldLookup(SPFieldCollection fields, string typeName, string displayName) : base(fields, typeName, displayName) { }

        public virtual bool AllowMultipleValues { get { return BoolAttr("Mult"); } set { SetBoolAttr("Mult", value); } }

        public override BaseFieldControl FieldRenderingControl { get { return new LookupField { FieldName = InternalName }; } }

        /// <summary>The looked-up texts, separated by "; ".</summary>
        public override string GetFieldValueAsText(object value)
        {
            if (value == null) return string.Empty;
            List<string> texts = new List<string>();
            foreach (SPFieldLookupValue lookup in new SPFieldLookupValueCollection(value.ToString())) texts.Add(lookup.LookupValue);
            return string.Join("; ", texts.ToArray());
        }

        /// <summary>
        /// Links to the looked-up items' display form, separated by "; "; empty when the lookup list
        /// is not in the field's own web.
        /// </summary>
        public override string GetFieldValueAsHtml(object value)
        {
            SPList list = null;
            Guid listId;
            if (ParentList != null && Guid.TryParse(LookupList, out listId))
                foreach (SPList inWeb in ParentList.ParentWeb.Lists) if (inWeb.ID == listId) list = inWeb;
            if (value == null || list == null) return string.Empty;
            List<string> links = new List<string>();
            foreach (SPFieldLookupValue lookup in new SPFieldLookupValueCollection(value.ToString()))
                links.Add("<a href=\"" + list.Forms[PAGETYPE.PAGE_DISPLAYFORM].ServerRelativeUrl + "?ID=" + lookup.LookupId.ToString(CultureInfo.InvariantCulture) + "\">" + HttpUtility.HtmlEncode(lookup.LookupValue) + "</a>");
            return string.Join("; ", links.ToArray());
        }

        public string LookupList { get { return Attr("List"); } set { SetAttr("List", value); } }
        public string LookupField { get { return Attr("ShowField") ?? "Title"; } set { SetAttr("ShowField", value); } }

        public Guid LookupWebId
        {
            get { string id = Attr("WebId"); return string.IsNullOrEmpty(id) ? Guid.Empty : new Guid(id); }
            set { SetAttr("WebId", value.ToString()); }
        }

        public string PrimaryFieldId { get { return Attr("FieldRef"); } set { SetAttr("FieldRef", value); } }

        /// <summary>The looked-up list, in its own web or else in the given one.</summary>
        internal SPList LookupListFrom(SPWeb web)
        {
            return (LookupWebId == Guid.Empty ? web : web.Site.OpenWeb(LookupWebId)).Lists[new Guid(LookupList)];
        }
        public bool IsDependentLookup { get { return !string.IsNullOrEmpty(PrimaryFieldId); } }
        public bool CountRelated { get { return BoolAttr("CountRelated"); } set { SetBoolAttr("CountRelated", value); } }
        public bool PrependId { get { return BoolAttr("PrependId"); } set { SetBoolAttr("PrependId", value); } }
        public bool UnlimitedLengthInDocumentLibrary { get { return BoolAttr("UnlimitedLengthInDocumentLibrary"); } set { SetBoolAttr("UnlimitedLengthInDocumentLibrary", value); } }
        public bool IsRelationship { get { return BoolAttr("IsRelationship"); } set { SetBoolAttr("IsRelationship", value); } }

        public SPRelationshipDeleteBehavior RelationshipDeleteBehavior
        {
            get { SPRelationshipDeleteBehavior b; return Enum.TryParse(Attr("RelationshipDeleteBehavior"), out b) ? b : SPRelationshipDeleteBehavior.None; }
            set { SetAttr("RelationshipDeleteBehavior", value.ToString()); }
        }

        /// <summary>Internal names of the fields of this list that depend on this primary lookup.</summary>
        public List<string> GetDependentLookupInternalNames()
        {
            List<string> names = new List<string>();
            if (Collection == null) return names;
            foreach (SPField field in Collection)
            {
                SPFieldLookup lookup = field as SPFieldLookup;
                if (lookup != null && lookup.IsDependentLookup && new Guid(lookup.PrimaryFieldId) == Id)
                    names.Add(lookup.InternalName);
            }
            return names;
        }
    }

    public class SPFieldUser : SPFieldLookup
    {
        public SPFieldUser(SPFieldCollection fields, string fieldName) : base(fields, fieldName) { }
    }

    public class SPFieldText : SPField
    {
        public SPFieldText(SPFieldCollection fields, string fieldName) : base(fields, fieldName) { }
        public int MaxLength { get { int n; return int.TryParse(Attr("MaxLength"), out n) ? n : 255; } set { SetAttr("MaxLength", value.ToString(CultureInfo.InvariantCulture)); } }
    }

    public class SPFieldNumber : SPField
    {
        public SPFieldNumber(SPFieldCollection fields, string fieldName) : base(fields, fieldName) { }
        public bool ShowAsPercentage { get { return BoolAttr("Percentage"); } set { SetBoolAttr("Percentage", value); } }
    }

    public class SPFieldCalculated : SPField
    {
        public SPFieldCalculated(SPFieldCollection fields, string fieldName) : base(fields, fieldName) { }
        public bool ShowAsPercentage { get { return BoolAttr("Percentage"); } set { SetBoolAttr("Percentage", value); } }
        public string Formula { get { XmlNode n = Element.SelectSingleNode("Formula"); return n == null ? null : n.InnerText; } set { XmlNode n = Element.SelectSingleNode("Formula") ?? Element.AppendChild(Element.OwnerDocument.CreateElement("Formula")); n.InnerText = value; } }

        public SPFieldType OutputType
        {
            get { SPFieldType t; return Enum.TryParse(Attr("ResultType"), out t) ? t : SPFieldType.Text; }
            set { SetAttr("ResultType", value.ToString()); }
        }
    }

    public class SPFieldComputed : SPField
    {
        public SPFieldComputed(SPFieldCollection fields, string fieldName) : base(fields, fieldName) { }
        public bool EnableLookup { get { return BoolAttr("EnableLookup"); } set { SetBoolAttr("EnableLookup", value); } }
    }

    public class SPFieldDateTime : SPField
    {
        public SPFieldDateTime(SPFieldCollection fields, string fieldName) : base(fields, fieldName) { }
    }

    public class SPFieldBoolean : SPField
    {
        public SPFieldBoolean(SPFieldCollection fields, string fieldName) : base(fields, fieldName) { }
    }

    public class SPFieldMultiChoice : SPField
    {
        public SPFieldMultiChoice(SPFieldCollection fields, string fieldName) : base(fields, fieldName) { }
    }

    public class SPFieldChoice : SPFieldMultiChoice
    {
        public SPFieldChoice(SPFieldCollection fields, string fieldName) : base(fields, fieldName) { }
    }

    /// <summary>A lookup value in SharePoint's "id;#text" form.</summary>
    public class SPFieldLookupValue
    {
        public SPFieldLookupValue() { }

        public SPFieldLookupValue(int lookupId, string lookupValue)
        {
            LookupId = lookupId;
            LookupValue = lookupValue;
        }

        public SPFieldLookupValue(string fieldValue)
        {
            if (string.IsNullOrEmpty(fieldValue)) return;
            int pos = fieldValue.IndexOf(";#", StringComparison.Ordinal);
            if (pos < 0)
            {
                LookupId = int.Parse(fieldValue, CultureInfo.InvariantCulture);
                return;
            }
            LookupId = int.Parse(fieldValue.Substring(0, pos), CultureInfo.InvariantCulture);
            LookupValue = fieldValue.Substring(pos + 2).Replace(";;", ";");
        }

        public int LookupId { get; protected set; }
        public string LookupValue { get; protected set; }

        public override string ToString()
        {
            if (LookupId == 0 && LookupValue == null) return string.Empty;
            return LookupId.ToString(CultureInfo.InvariantCulture) + ";#" + (LookupValue ?? string.Empty).Replace(";", ";;");
        }
    }

    /// <summary>Lookup values in SharePoint's "1;#A;#2;#B" form.</summary>
    public class SPFieldLookupValueCollection : List<SPFieldLookupValue>
    {
        public SPFieldLookupValueCollection() { }

        public SPFieldLookupValueCollection(string fieldValue)
        {
            if (string.IsNullOrEmpty(fieldValue)) return;
            string[] parts = SPFieldMultiChoiceValue.SplitTokens(fieldValue);
            for (int i = 0; i + 1 < parts.Length; i += 2)
                Add(new SPFieldLookupValue(int.Parse(parts[i], CultureInfo.InvariantCulture), parts[i + 1]));
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            foreach (SPFieldLookupValue value in this)
            {
                if (sb.Length > 0) sb.Append(";#");
                sb.Append(value.ToString());
            }
            return sb.ToString();
        }
    }

    /// <summary>A multi-choice value in SharePoint's ";#a;#b;#" form.</summary>
    public class SPFieldMultiChoiceValue
    {
        private readonly List<string> _values = new List<string>();

        public SPFieldMultiChoiceValue(string fieldValue)
        {
            if (string.IsNullOrEmpty(fieldValue)) return;
            foreach (string part in SplitTokens(fieldValue))
                if (part.Length > 0) _values.Add(part);
        }

        public int Count { get { return _values.Count; } }
        public string this[int index] { get { return _values[index]; } }

        public override string ToString()
        {
            if (_values.Count == 0) return string.Empty;
            StringBuilder sb = new StringBuilder(";#");
            foreach (string value in _values) sb.Append(value.Replace(";", ";;")).Append(";#");
            return sb.ToString();
        }

        /// <summary>Splits where the marker is followed by the separator; a doubled marker stands for the marker itself.</summary>
        internal static List<string> SplitEscaped(string value, char marker, char separator)
        {
            List<string> parts = new List<string>();
            StringBuilder current = new StringBuilder();
            for (int i = 0; i < value.Length; i++)
            {
                if (value[i] == marker && i + 1 < value.Length && value[i + 1] == marker) { current.Append(marker); i++; }
                else if (value[i] == marker && i + 1 < value.Length && value[i + 1] == separator) { parts.Add(current.ToString()); current.Length = 0; i++; }
                else current.Append(value[i]);
            }
            parts.Add(current.ToString());
            return parts;
        }

        /// <summary>Splits on ";#", where ";;" stands for a literal ";".</summary>
        internal static string[] SplitTokens(string value)
        {
            List<string> parts = SplitEscaped(value, ';', '#');
            if (parts.Count > 0 && parts[0].Length == 0 && value.StartsWith(";#", StringComparison.Ordinal)) parts.RemoveAt(0);
            if (parts.Count > 0 && parts[parts.Count - 1].Length == 0 && value.EndsWith(";#", StringComparison.Ordinal)) parts.RemoveAt(parts.Count - 1);
            return parts.ToArray();
        }
    }

    public class SPFieldUserValue : SPFieldLookupValue
    {
        private readonly SPWeb _web;

        public SPFieldUserValue(SPWeb web, string fieldValue) : base(fieldValue) { _web = web; }
        public SPFieldUserValue(SPWeb web, int lookupId, string lookupValue) : base(lookupId, lookupValue) { _web = web; }

        /// <summary>The site's user of the value's id, or null.</summary>
        public SPUser User
        {
            get
            {
                foreach (SPUser user in _web.Site.RootWeb.AllUsers) if (user.ID == LookupId) return user;
                return null;
            }
        }
    }

    public class SPFieldLink
    {
        public SPFieldLink(SPField field) { Id = field.Id; Name = field.InternalName; Required = field.Required; }
        public Guid Id { get; private set; }
        public string Name { get; private set; }
        public bool Required { get; set; }
    }

    public class SPFieldLinkCollection : List<SPFieldLink>
    {
        public SPFieldLink this[string name]
        {
            get
            {
                SPFieldLink link = Find(l => l.Name == name);
                if (link == null) throw new ArgumentException("Value does not fall within the expected range.");
                return link;
            }
        }
    }

    public static class SPFieldIndexCollection
    {
        public const int Capacity = 20;
    }
}
