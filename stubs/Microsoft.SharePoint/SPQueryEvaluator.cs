// Stand-in for SharePoint 2010's CAML query evaluation: not SharePoint, only the CAML this project
// writes (Where with And/Or and the comparison elements, OrderBy, ViewFields, the Scope view
// attribute, RowLimit and Folder), run over a list's items in memory. An item sits in its containing
// folder (the root folder, unless it is a folder or file added to another); an item with a Folder is
// itself a folder.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Xml;

namespace Microsoft.SharePoint
{
    internal static class SPQueryEvaluator
    {
        private enum Kind { Text, Number, Date, Bool }

        private delegate bool Condition(SPListItem item);

        private static readonly CompareInfo Compare = CultureInfo.InvariantCulture.CompareInfo;

        internal static SPListItemCollection GetItems(SPList list, List<SPListItem> items, SPQuery query)
        {
            if (query == null) throw new ArgumentNullException("query");
            List<string> viewFields = ParseViewFields(list, query.ViewFields);
            SPViewScope scope = ParseScope(query.ViewAttributes);
            List<Condition> conditions = new List<Condition>();
            List<KeyValuePair<SPField, bool>> order = new List<KeyValuePair<SPField, bool>>();
            // Only Where and OrderBy are handled here; the query's ListItemCollectionPosition is
            // never read, so the paging that SharePoint offers through it has no effect on the
            // items returned.
            foreach (XmlElement element in QueryElements(query.Query))
            {
                if (element.Name == "Where")
                {
                    foreach (XmlElement child in Children(element)) conditions.Add(Compile(list, child));
                }
                else if (element.Name == "OrderBy")
                {
                    foreach (XmlElement fieldRef in Children(element))
                        order.Add(new KeyValuePair<SPField, bool>(FieldOf(list, fieldRef), !string.Equals(fieldRef.GetAttribute("Ascending"), "FALSE", StringComparison.OrdinalIgnoreCase)));
                }
                else throw Unknown(element);
            }

            List<SPListItem> result = new List<SPListItem>();
            SPFolder folder = query.Folder ?? list.RootFolder;
            bool recursive = scope == SPViewScope.Recursive || scope == SPViewScope.RecursiveAll;
            bool withFolders = scope == SPViewScope.Default || scope == SPViewScope.RecursiveAll;
            foreach (SPListItem item in items)
                if (InFolder(item, folder, recursive) && (withFolders || item.Folder == null) && conditions.TrueForAll(c => c(item))) result.Add(item);

            result.Sort(delegate(SPListItem a, SPListItem b)
            {
                foreach (KeyValuePair<SPField, bool> by in order)
                {
                    int c = CompareKeys(SortKey(a, by.Key), SortKey(b, by.Key));
                    if (c != 0) return by.Value ? c : -c;
                }
                return a.ID.CompareTo(b.ID);
            });
            // Only the first RowLimit items after sorting are kept, and nothing in this method
            // lets a caller page on to the rest as SharePoint allows.
            if (query.RowLimit > 0 && result.Count > query.RowLimit) result.RemoveRange((int)query.RowLimit, result.Count - (int)query.RowLimit);
            return new SPListItemCollection(list, result, viewFields);
        }

        /// <summary>One column per view field (every field of the list without them); null for no rows.</summary>
        internal static DataTable GetDataTable(SPList list, List<SPListItem> items, List<string> viewFields)
        {
            if (items.Count == 0) return null;
            List<SPField> fields = new List<SPField>();
            if (viewFields == null) foreach (SPField field in list.Fields) fields.Add(field);
            else foreach (string name in viewFields) fields.Add(list.Fields.GetFieldByInternalName(name));

            DataTable table = new DataTable();
            table.Locale = CultureInfo.InvariantCulture;
            foreach (SPField field in fields) table.Columns.Add(field.InternalName, ColumnType(field));
            foreach (SPListItem item in items)
            {
                DataRow row = table.NewRow();
                foreach (SPField field in fields)
                {
                    object raw = item[field.InternalName];
                    object value = raw == null ? null : ColumnValue(raw, table.Columns[field.InternalName].DataType);
                    row[field.InternalName] = value ?? DBNull.Value;
                }
                table.Rows.Add(row);
            }
            return table;
        }

        private static object ColumnValue(object raw, Type type)
        {
            if (type == typeof(string)) return Text(raw);
            object key = Key(raw, type == typeof(DateTime) ? Kind.Date : type == typeof(bool) ? Kind.Bool : Kind.Number);
            if (key == null || type == typeof(double) || type == typeof(DateTime)) return key;
            return type == typeof(int) ? (object)(int)(double)key : (double)key != 0;
        }

        private static Type ColumnType(SPField field)
        {
            switch (field.Type)
            {
                case SPFieldType.Counter: case SPFieldType.Integer: return typeof(int);
                case SPFieldType.Number: case SPFieldType.Currency: return typeof(double);
                case SPFieldType.DateTime: return typeof(DateTime);
                case SPFieldType.Boolean: return typeof(bool);
                default: return typeof(string);
            }
        }

        /// <summary>The Where and OrderBy elements, bare or inside a Query or View element.</summary>
        private static List<XmlElement> QueryElements(string query)
        {
            if (string.IsNullOrEmpty(query) || query.Trim().Length == 0) return new List<XmlElement>();
            XmlElement root = Load("<Root>" + query + "</Root>");
            List<XmlElement> elements = Children(root);
            if (elements.Count == 1 && elements[0].Name == "View")
            {
                XmlElement inner = elements[0]["Query"];
                if (inner == null) return new List<XmlElement>();
                elements = Children(inner);
            }
            else if (elements.Count == 1 && elements[0].Name == "Query") elements = Children(elements[0]);
            return elements;
        }

        private static List<string> ParseViewFields(SPList list, string viewFields)
        {
            if (string.IsNullOrEmpty(viewFields) || viewFields.Trim().Length == 0) return null;
            List<XmlElement> elements = Children(Load("<Root>" + viewFields + "</Root>"));
            if (elements.Count == 1 && elements[0].Name == "ViewFields") elements = Children(elements[0]);
            List<string> names = new List<string>();
            foreach (XmlElement fieldRef in elements)
            {
                string name = FieldOf(list, fieldRef).InternalName;
                if (!names.Contains(name)) names.Add(name);
            }
            return names.Count == 0 ? null : names;
        }

        /// <summary>Whether the item sits in the folder, or with recursive also in one of its subfolders.</summary>
        private static bool InFolder(SPListItem item, SPFolder folder, bool recursive)
        {
            for (SPFolder container = item.ContainingFolder ?? item.ParentList.RootFolder; container != null; container = recursive ? container.ParentFolder : null)
                if (container.UniqueId == folder.UniqueId) return true;
            return false;
        }

        private static SPViewScope ParseScope(string viewAttributes)
        {
            if (string.IsNullOrEmpty(viewAttributes)) return SPViewScope.Default;
            XmlElement view = Load("<View " + viewAttributes + " />");
            if (!view.HasAttribute("Scope")) return SPViewScope.Default;
            string scope = view.GetAttribute("Scope");
            if (!Enum.IsDefined(typeof(SPViewScope), scope)) throw new SPException("Unknown view scope '" + scope + "'.");
            return (SPViewScope)Enum.Parse(typeof(SPViewScope), scope);
        }

        private static XmlElement Load(string xml)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(xml);
                return doc.DocumentElement;
            }
            catch (XmlException e)
            {
                throw new SPException("Cannot complete this action. The CAML is not well-formed: " + e.Message, e);
            }
        }

        private static List<XmlElement> Children(XmlElement element)
        {
            List<XmlElement> children = new List<XmlElement>();
            foreach (XmlNode node in element.ChildNodes)
            {
                if (node is XmlElement) children.Add((XmlElement)node);
                else if ((node is XmlText || node is XmlCDataSection) && node.Value.Trim().Length > 0)
                    throw new SPException("Cannot complete this action. Unexpected text '" + node.Value.Trim() + "' in <" + element.Name + ">.");
            }
            return children;
        }

        private static SPException Unknown(XmlElement element)
        {
            return new SPException("Cannot complete this action. The CAML element <" + element.Name + "> is not supported.");
        }

        private static SPField FieldOf(SPList list, XmlElement fieldRef)
        {
            if (fieldRef.Name != "FieldRef") throw Unknown(fieldRef);
            string name = fieldRef.GetAttribute("Name");
            try
            {
                return list.Fields.GetFieldByInternalName(name);
            }
            catch (ArgumentException)
            {
                throw new SPException("One or more field types are not installed properly. Go to the list settings page to delete these fields. (No field '" + name + "' in list '" + list.Title + "'.)");
            }
        }

        private static Condition Compile(SPList list, XmlElement element)
        {
            List<XmlElement> children = Children(element);
            switch (element.Name)
            {
                case "And":
                case "Or":
                    if (children.Count == 0) throw new SPException("Cannot complete this action. <" + element.Name + "> has no conditions.");
                    List<Condition> parts = children.ConvertAll(child => Compile(list, child));
                    if (element.Name == "And") return item => parts.TrueForAll(part => part(item));
                    return item => parts.Exists(part => part(item));
                case "IsNull":
                case "IsNotNull":
                    if (children.Count != 1) throw new SPException("Cannot complete this action. <" + element.Name + "> takes one FieldRef.");
                    SPField nullField = FieldOf(list, children[0]);
                    bool isNull = element.Name == "IsNull";
                    return item => (Atoms(item, nullField, false).Count == 0) == isNull;
                case "Eq": case "Neq": case "Gt": case "Lt": case "Geq": case "Leq": case "Contains": case "BeginsWith":
                    XmlElement fieldRef = children.Find(c => c.Name == "FieldRef");
                    XmlElement valueElement = children.Find(c => c.Name == "Value");
                    if (children.Count != 2 || fieldRef == null || valueElement == null) throw new SPException("Cannot complete this action. <" + element.Name + "> takes a FieldRef and a Value.");
                    return Comparison(list, element.Name, FieldOf(list, fieldRef), string.Equals(fieldRef.GetAttribute("LookupId"), "TRUE", StringComparison.OrdinalIgnoreCase), valueElement);
                // Elements that SharePoint accepts in a Where, such as In, Membership or
                // DateRangesOverlap, throw an SPException here instead of filtering.
                default:
                    throw Unknown(element);
            }
        }

        private static Condition Comparison(SPList list, string op, SPField field, bool lookupId, XmlElement valueElement)
        {
            string type = valueElement.GetAttribute("Type");
            Kind kind;
            switch (type)
            {
                case "Text": case "Note": case "Choice": case "Computed": case "Lookup": case "User": kind = lookupId ? Kind.Number : Kind.Text; break;
                case "Integer": case "Counter": case "Number": kind = Kind.Number; break;
                case "DateTime": kind = Kind.Date; break;
                case "Boolean": kind = Kind.Bool; break;
                // Value types that SharePoint accepts, such as Currency or URL, throw here instead
                // of being compared.
                default: throw new SPException("Cannot complete this action. The value type '" + type + "' is not supported.");
            }
            bool ids = lookupId || kind == Kind.Number;
            bool dateOnly = kind == Kind.Date && !string.Equals(valueElement.GetAttribute("IncludeTimeValue"), "TRUE", StringComparison.OrdinalIgnoreCase);
            string text = ValueText(list, valueElement);
            object value = text.Length == 0 ? null : Key(text, kind);
            // A value that is not one of its type (a name given for an ID) matches no item.
            if (text.Length > 0 && value == null) return delegate { return false; };
            if (dateOnly && value != null) value = ((DateTime)value).Date;

            return delegate(SPListItem item)
            {
                List<object> atoms = Atoms(item, field, ids);
                bool equal = false, any = false;
                foreach (object atom in atoms)
                {
                    if (op == "Contains" || op == "BeginsWith")
                    {
                        string s = Text(atom);
                        if (op == "Contains" ? Compare.IndexOf(s, text, CompareOptions.IgnoreCase) >= 0 : Compare.IsPrefix(s, text, CompareOptions.IgnoreCase)) return true;
                        continue;
                    }
                    object key = Key(atom, kind);
                    if (dateOnly && key != null) key = ((DateTime)key).Date;
                    if (key == null || value == null) continue;
                    int c = CompareKeys(key, value);
                    equal |= c == 0;
                    any |= op == "Eq" ? c == 0 : op == "Gt" ? c > 0 : op == "Lt" ? c < 0 : op == "Geq" ? c >= 0 : op == "Leq" && c <= 0;
                }
                return op == "Neq" ? atoms.Count > 0 && !equal : any;
            };
        }

        /// <summary>The Value element's text, or the current user's id for &lt;UserID/&gt;.</summary>
        private static string ValueText(SPList list, XmlElement valueElement)
        {
            XmlElement child = valueElement.SelectSingleNode("*") as XmlElement;
            if (child == null) return valueElement.InnerText;
            if (child.Name != "UserID" || valueElement.ChildNodes.Count > 1) throw Unknown(child);
            SPWeb web = SPContext.Current != null ? SPContext.Current.Web : list.ParentWeb;
            return web.CurrentUser.ID.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>The item's values for the field: each lookup value's id or text, each choice of a multi-choice.</summary>
        private static List<object> Atoms(SPListItem item, SPField field, bool ids)
        {
            List<object> atoms = new List<object>();
            object raw = item[field.InternalName];
            if (raw == null || raw as string == string.Empty) return atoms;
            SPUser user = raw as SPUser;
            if (user != null) atoms.Add(ids ? (object)user.ID : user.Name);
            else if (field is SPFieldLookup || field.Type == SPFieldType.Lookup || field.Type == SPFieldType.User)
            {
                foreach (SPFieldLookupValue lookup in Lookups(raw.ToString()))
                    if (ids || !string.IsNullOrEmpty(lookup.LookupValue)) atoms.Add(ids ? (object)lookup.LookupId : lookup.LookupValue);
            }
            else if (field.Type == SPFieldType.MultiChoice)
            {
                SPFieldMultiChoiceValue choices = new SPFieldMultiChoiceValue(raw.ToString());
                for (int i = 0; i < choices.Count; i++) atoms.Add(choices[i]);
            }
            else atoms.Add(raw);
            return atoms;
        }

        private static List<SPFieldLookupValue> Lookups(string value)
        {
            int id;
            if (value.Contains(";#"))
            {
                try { return new SPFieldLookupValueCollection(value); }
                catch (FormatException) { }
            }
            List<SPFieldLookupValue> single = new List<SPFieldLookupValue>();
            single.Add(int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out id) ? new SPFieldLookupValue(id, null) : new SPFieldLookupValue(0, value));
            return single;
        }

        /// <summary>The field's value to sort by: lookups by their text, numbers as numbers, dates as dates.</summary>
        private static object SortKey(SPListItem item, SPField field)
        {
            List<object> atoms = Atoms(item, field, false);
            if (atoms.Count == 0) return null;
            switch (field.Type)
            {
                case SPFieldType.Counter: case SPFieldType.Integer: case SPFieldType.Number: case SPFieldType.Currency: return Key(atoms[0], Kind.Number);
                case SPFieldType.DateTime: return Key(atoms[0], Kind.Date);
                case SPFieldType.Boolean: return Key(atoms[0], Kind.Bool);
                default: return Text(atoms[0]);
            }
        }

        /// <summary>A value as a comparable key of the kind: string, double, DateTime, or 1/0 for Boolean; null if it is not one.</summary>
        private static object Key(object value, Kind kind)
        {
            string s = value as string;
            switch (kind)
            {
                case Kind.Number:
                    double number;
                    if (s != null) return double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out number) ? (object)number : null;
                    if (value is bool) return (bool)value ? 1.0 : 0.0;
                    if (value is IConvertible && !(value is DateTime)) return Convert.ToDouble(value, CultureInfo.InvariantCulture);
                    return null;
                case Kind.Date:
                    DateTime date;
                    if (value is DateTime) return value;
                    if (s == null) return null;
                    s = s.Trim();
                    if (s.EndsWith("Z", StringComparison.OrdinalIgnoreCase)) s = s.Substring(0, s.Length - 1);
                    return DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out date) ? (object)date : null;
                case Kind.Bool:
                    if (value is bool) return (bool)value ? 1.0 : 0.0;
                    if (s == null) return value is IConvertible ? (object)(Convert.ToDouble(value, CultureInfo.InvariantCulture) != 0 ? 1.0 : 0.0) : null;
                    s = s.Trim();
                    if (s == "1" || s.Equals("TRUE", StringComparison.OrdinalIgnoreCase)) return 1.0;
                    if (s == "0" || s.Equals("FALSE", StringComparison.OrdinalIgnoreCase)) return 0.0;
                    return null;
                default:
                    return Text(value);
            }
        }

        private static string Text(object value)
        {
            if (value is bool) return (bool)value ? "1" : "0";
            if (value is DateTime) return ((DateTime)value).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
            IFormattable formattable = value as IFormattable;
            return formattable != null ? formattable.ToString(null, CultureInfo.InvariantCulture) : value.ToString();
        }

        /// <summary>Empty values first; text compares ignoring case.</summary>
        private static int CompareKeys(object a, object b)
        {
            if (a == null || b == null) return a == null ? (b == null ? 0 : -1) : 1;
            if (a is string || b is string) return Compare.Compare(a.ToString(), b.ToString(), CompareOptions.IgnoreCase);
            return ((IComparable)a).CompareTo(b);
        }
    }
}
