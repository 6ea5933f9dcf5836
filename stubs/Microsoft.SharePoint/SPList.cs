// Stand-in for SharePoint 2010's lists, items, views, queries, folders, files, content types and
// feature receivers (Microsoft.SharePoint): not SharePoint, only the types and members this project
// calls, held in memory.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.IO;
using System.Text;
using System.Xml;

namespace Microsoft.SharePoint
{
    public enum PAGETYPE { PAGE_INVALID = -1, PAGE_DEFAULTVIEW = 0, PAGE_NORMALVIEW = 1, PAGE_DIALOGVIEW = 2, PAGE_VIEW = 3, PAGE_DISPLAYFORM = 4, PAGE_DISPLAYFORMDIALOG = 5, PAGE_EDITFORM = 6, PAGE_EDITFORMDIALOG = 7, PAGE_NEWFORM = 8, PAGE_NEWFORMDIALOG = 9 }

    public enum SPBaseType { UnspecifiedBaseType = -1, GenericList = 0, DocumentLibrary = 1, Unused = 2, DiscussionBoard = 3, Survey = 4, Issue = 5 }

    public enum SPListTemplateType { InvalidType = -1, NoListTemplate = 0, GenericList = 100, DocumentLibrary = 101, Survey = 102, Links = 103, Announcements = 104, Contacts = 105, Events = 106, Tasks = 107, DiscussionBoard = 108, PictureLibrary = 109 }

    public enum SPViewScope { Default = 0, Recursive = 1, RecursiveAll = 2, FilesOnly = 3 }

    public class SPList
    {
        private readonly List<SPListItem> _items = new List<SPListItem>();
        private int _nextId = 1;

        /// <summary>
        /// The description argument is ignored in this stub, and the list has no Description.
        /// SharePoint stores it as the list's description.
        /// </summary>
        internal SPList(SPWeb web, string title, string description, SPListTemplateType templateType)
        {
            ParentWeb = web;
            ID = Guid.NewGuid();
            Title = title;
            BaseTemplate = templateType;
            BaseType = templateType == SPListTemplateType.DocumentLibrary || templateType == SPListTemplateType.PictureLibrary ? SPBaseType.DocumentLibrary : SPBaseType.GenericList;
            string folderUrl = BaseType == SPBaseType.DocumentLibrary ? title : "Lists/" + title;
            RootFolder = new SPFolder(web, this, folderUrl);
            Fields = new SPFieldCollection(this, web);
            Fields.AddBuiltIn("ID", "ID", SPFieldType.Counter);
            Fields.AddBuiltIn("Title", "Title", SPFieldType.Text);
            Fields.AddBuiltIn("Author", "Created By", SPFieldType.User);
            // Created is hidden and read-only here, like Author. In SharePoint, Created is a
            // visible column shown in forms and views.
            Fields.AddBuiltIn("Created", "Created", SPFieldType.DateTime);
            Views = new SPViewCollection(this);
            Views.Add("All Items", null, "", 30, true, true);
            Forms = new SPFormCollection(this);
            // A list starts with SharePoint's default content type, Item.
            ContentTypes = new SPContentTypeCollection();
            ContentTypes.Add(new SPContentType(new SPContentTypeId("0x01"), "Item"));
            EnableAttachments = BaseType != SPBaseType.DocumentLibrary;
        }

        public Guid ID { get; private set; }
        public string Title { get; set; }
        public SPWeb ParentWeb { get; private set; }
        public SPBaseType BaseType { get; private set; }
        public SPListTemplateType BaseTemplate { get; private set; }
        public SPFieldCollection Fields { get; private set; }
        public SPViewCollection Views { get; private set; }
        /// <summary>
        /// Null only when the list has no views. The constructor always adds "All Items", so that
        /// happens only if code removes every view.
        /// </summary>
        public SPView DefaultView { get { return Views.Count > 0 ? Views[0] : null; } }
        public SPFolder RootFolder { get; private set; }
        public SPFormCollection Forms { get; private set; }
        public SPContentTypeCollection ContentTypes { get; private set; }
        public bool ContentTypesEnabled { get; set; }
        /// <summary>
        /// Fixed at true in this stub, unlike SharePoint, which reads the list's own setting for
        /// content types.
        /// </summary>
        public bool AllowContentTypes { get { return true; } }
        public bool EnableAttachments { get; set; }
        public bool Hidden { get; set; }
        /// <summary>
        /// Fixed at false in this stub. In SharePoint this is true for an external list backed by
        /// an external data source.
        /// </summary>
        public bool HasExternalDataSource { get { return false; } }
        public string ImageUrl { get { return BaseType == SPBaseType.DocumentLibrary ? "/_layouts/images/itdl.png" : "/_layouts/images/itgen.png"; } }
        public string DefaultViewUrl { get { return RootFolder.ServerRelativeUrl + "/AllItems.aspx"; } }

        public string SchemaXmlInCurrentUICulture
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendFormat("<List ID=\"{0}\" Title=\"{1}\" BaseType=\"{2}\"><Fields>", ID.ToString("B"), System.Security.SecurityElement.Escape(Title), (int)BaseType);
                foreach (SPField field in Fields) sb.Append(field.SchemaXml);
                sb.Append("</Fields></List>");
                return sb.ToString();
            }
        }

        public SPListItemCollection Items { get { return new SPListItemCollection(this, _items); } }

        internal SPListItem AddItem()
        {
            return new SPListItem(this, 0);
        }

        internal void Store(SPListItem item)
        {
            if (item.ID == 0)
            {
                item.AssignId(_nextId++);
                SPUser user = ParentWeb.CurrentUser;
                if (item["Author"] == null) item["Author"] = new SPFieldUserValue(ParentWeb, user.ID, user.Name).ToString();
                item["Created"] = DateTime.Now;
                _items.Add(item);
            }
        }

        public SPListItem GetItemById(int id) { return Items.GetItemById(id); }

        internal void Remove(SPListItem item) { _items.Remove(item); }

        /// <summary>The items the query's CAML selects, in its order (see SPQueryEvaluator).</summary>
        public SPListItemCollection GetItems(SPQuery query) { return SPQueryEvaluator.GetItems(this, _items, query); }

        /// <summary>
        /// Always true in this stub, whatever the mask, unlike SharePoint, which checks the mask
        /// against the current user's permissions on the list.
        /// </summary>
        public bool DoesUserHavePermissions(SPBasePermissions permissionMask) { return true; }

        /// <summary>
        /// Does nothing here, since every property change already lives in memory. SharePoint
        /// instead writes the list's changed properties to the content database, and they are not
        /// kept until this call.
        /// </summary>
        public void Update() { }
    }

    public class SPListCollection : IEnumerable
    {
        private readonly SPWeb _web;
        private readonly List<SPList> _lists = new List<SPList>();

        internal SPListCollection(SPWeb web) { _web = web; }

        public int Count { get { return _lists.Count; } }
        /// <summary>
        /// Both flags are stored but never read by this stub, so they do not change what
        /// enumerating the collection yields. In SharePoint they shape that result.
        /// </summary>
        public bool ListsForCurrentUser { get; set; }
        public bool IncludeRootFolder { get; set; }
        public SPList this[int index] { get { return _lists[index]; } }

        public SPList this[Guid uniqueID]
        {
            get
            {
                SPList list = _lists.Find(l => l.ID == uniqueID);
                if (list == null) throw new SPException("List does not exist.");
                return list;
            }
        }

        public SPList this[string strListName]
        {
            get
            {
                SPList list = _lists.Find(l => string.Equals(l.Title, strListName, StringComparison.OrdinalIgnoreCase));
                if (list == null) throw new ArgumentException("List '" + strListName + "' does not exist.");
                return list;
            }
        }

        /// <summary>
        /// Both GetList overloads ignore their fetch flags here and just use the Guid indexer. So a
        /// missing list throws SPException "List does not exist."
        /// </summary>
        public SPList GetList(Guid uniqueID, bool bFetchMetadata) { return this[uniqueID]; }
        public SPList GetList(Guid uniqueID, bool bFetchMetadata, bool bFetchSecurityData) { return this[uniqueID]; }

        public Guid Add(string title, string description, SPListTemplateType templateType)
        {
            SPList list = new SPList(_web, title, description, templateType);
            _lists.Add(list);
            return list.ID;
        }

        public IEnumerator GetEnumerator() { return _lists.GetEnumerator(); }
    }

    public class SPFieldCollection : IEnumerable
    {
        private readonly List<SPField> _fields = new List<SPField>();
        private readonly Dictionary<string, string> _schemas = new Dictionary<string, string>();

        internal SPFieldCollection(SPList list, SPWeb web) { List = list; Web = web; }

        /// <summary>The schema a field is being built on, read by SPField's constructor.</summary>
        internal string SchemaOf(string fieldName)
        {
            string schema;
            return fieldName != null && _schemas.TryGetValue(fieldName, out schema) ? schema : null;
        }

        private SPField Build(string schema, string fieldName)
        {
            _schemas[fieldName] = schema;
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(schema);
                return SPFieldTypes.Create(this, doc.DocumentElement.GetAttribute("Type"), fieldName);
            }
            finally
            {
                _schemas.Remove(fieldName);
            }
        }

        public SPList List { get; private set; }
        public SPWeb Web { get; private set; }
        public int Count { get { return _fields.Count; } }
        public SPField this[int index] { get { return _fields[index]; } }

        public SPField this[Guid id] { get { return Existing(_fields.Find(f => f.Id == id)); } }

        public SPField this[string strDisplayName]
        {
            get { return Existing(_fields.Find(f => f.Title == strDisplayName) ?? _fields.Find(f => f.InternalName == strDisplayName)); }
        }

        /// <summary>The field found, or SharePoint's ArgumentException when there is none.</summary>
        private static SPField Existing(SPField field)
        {
            if (field == null) throw new ArgumentException("Value does not fall within the expected range.");
            return field;
        }

        public bool ContainsField(string strName) { return _fields.Exists(f => f.InternalName == strName || f.Title == strName); }

        public SPField GetField(string strName) { return this[strName]; }

        public SPField GetFieldByInternalName(string strName) { return Existing(_fields.Find(f => f.InternalName == strName)); }

        internal void Attach(SPField field) { _fields.Add(field); }

        internal void AddBuiltIn(string internalName, string title, SPFieldType type)
        {
            SPField field = type == SPFieldType.Text ? new SPFieldText(this, internalName) : new SPField(this, internalName);
            field.Type = type;
            field.Title = title;
            field.Id = Guid.NewGuid();
            if (type == SPFieldType.Counter) field.ReadOnlyField = true;
            // Author and Created are kept by the list (Store); hidden so that forms and views show the list's own columns.
            if (type == SPFieldType.User || type == SPFieldType.DateTime) field.ReadOnlyField = field.Hidden = true;
            _fields.Add(field);
        }

        public string Add(string strDisplayName, SPFieldType type, bool bRequired)
        {
            SPField field = CreateNewField(type.ToString(), strDisplayName);
            field.Required = bRequired;
            return Add(field);
        }

        public string AddLookup(string displayName, Guid lookupListId, bool bRequired)
        {
            SPFieldLookup field = (SPFieldLookup)CreateNewField(SPFieldType.Lookup.ToString(), displayName);
            field.LookupList = lookupListId.ToString("B");
            field.LookupWebId = Web.ID;
            field.Required = bRequired;
            return Add(field);
        }

        /// <summary>Adds the field under an internal name made unique from its display name.</summary>
        public string Add(SPField field)
        {
            string name = UniqueName(field.InternalName ?? field.Title);
            field.InternalName = name;
            field.Id = Guid.NewGuid();
            field.Collection = this;
            _fields.Add(field);
            field.OnAdded(SPAddFieldOptions.Default);
            return name;
        }

        private string UniqueName(string title)
        {
            string name = title.Replace(" ", "_x0020_");
            string unique = name;
            for (int i = 0; _fields.Exists(f => f.InternalName == unique); i++) unique = name + i;
            return unique;
        }

        /// <summary>Keeps the updated field; one whose Type now names another class is read anew as that class.</summary>
        internal void Replace(SPField field)
        {
            int index = _fields.FindIndex(f => f.Id == field.Id);
            if (index < 0) return;
            SPField asItsType = Build(field.SchemaXml, field.InternalName);
            if (asItsType.GetType() == field.GetType())
            {
                _fields[index] = field;
                return;
            }
            asItsType.Collection = this;
            _fields[index] = asItsType;
        }

        internal void Remove(SPField field) { _fields.RemoveAll(f => f.Id == field.Id); }

        public void Delete(string strName) { GetFieldByInternalName(strName).Delete(); }

        /// <summary>Adds a field of the class its Type names, built on the schema; returns its internal name.</summary>
        public string AddFieldAsXml(string strXml, bool addToDefaultView, SPAddFieldOptions op)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(strXml);
            XmlElement schema = doc.DocumentElement;
            string name = UniqueName(schema.HasAttribute("Name") ? schema.GetAttribute("Name") : schema.GetAttribute("DisplayName"));
            schema.SetAttribute("Name", name);
            schema.SetAttribute("StaticName", name);
            schema.SetAttribute("ID", Guid.NewGuid().ToString("B"));
            SPField field = Build(schema.OuterXml, name);
            field.Collection = this;
            _fields.Add(field);
            field.OnAdded(op);
            return name;
        }

        /// <summary>A new, not yet added field of the class for the type.</summary>
        public SPField CreateNewField(string typeName, string displayName)
        {
            XmlElement schema = new XmlDocument().CreateElement("Field");
            schema.SetAttribute("Type", typeName);
            schema.SetAttribute("DisplayName", displayName);
            return Build(schema.OuterXml, displayName);
        }

        public IEnumerator GetEnumerator() { return _fields.ToArray().GetEnumerator(); }
    }

    public class SPListItem
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        internal SPListItem(SPList list, int id)
        {
            ParentList = list;
            ID = id;
            Attachments = new SPAttachmentCollection();
        }

        internal void AssignId(int id) { ID = id; _values["ID"] = id; }

        public int ID { get; private set; }
        public SPList ParentList { get; private set; }
        public SPWeb Web { get { return ParentList.ParentWeb; } }
        public SPFieldCollection Fields { get { return ParentList.Fields; } }
        public SPFolder Folder { get; internal set; }
        /// <summary>The folder of a library the item was added in; null for the root folder.</summary>
        internal SPFolder ContainingFolder { get; set; }
        public SPAttachmentCollection Attachments { get; private set; }

        private string Key(string fieldName)
        {
            foreach (SPField field in ParentList.Fields)
                if (field.InternalName == fieldName) return fieldName;
            foreach (SPField field in ParentList.Fields)
                if (field.Title == fieldName) return field.InternalName;
            throw new ArgumentException("Value does not fall within the expected range.");
        }

        public object this[string fieldName]
        {
            get
            {
                string key = Key(fieldName);
                SPFieldLookup lookup = ParentList.Fields.GetFieldByInternalName(key) as SPFieldLookup;
                // A dependent lookup shows, for each item its primary lookup chose, that item's value of its LookupField.
                if (lookup != null && lookup.IsDependentLookup)
                {
                    object primary = this[new Guid(lookup.PrimaryFieldId)];
                    if (primary == null) return null;
                    // An item deleted from the lookup list since shows nothing.
                    SPFieldLookupValueCollection chosen = new SPFieldLookupValueCollection(primary.ToString());
                    SPListItemCollection items = lookup.LookupListFrom(Web).Items;
                    chosen.RemoveAll(v => !items.Cast<SPListItem>().Any(item => item.ID == v.LookupId));
                    return LookupValue(lookup, chosen);
                }
                object value;
                return _values.TryGetValue(key, out value) ? value : null;
            }
            set
            {
                string key = Key(fieldName);
                SPFieldLookup lookup = ParentList.Fields.GetFieldByInternalName(key) as SPFieldLookup;
                _values[key] = lookup != null ? LookupValue(lookup, value) : value;
            }
        }

        /// <summary>A lookup value as SharePoint stores it, "id;#text": the text is its item's, as SharePoint keeps only the id.</summary>
        private string LookupValue(SPFieldLookup lookup, object value)
        {
            SPFieldLookupValueCollection values = value as SPFieldLookupValueCollection ?? (value != null && value.GetType() == typeof(SPFieldLookupValue) ? new SPFieldLookupValueCollection { (SPFieldLookupValue)value } : null);
            if (values != null && lookup.LookupList != null) return string.Join(";#", values.FindAll(v => v.LookupId > 0).ConvertAll(v => LookupValue(lookup, v.LookupId)).ToArray());
            if (value == null || value is SPFieldLookupValue || value is SPFieldLookupValueCollection) return value == null ? null : value.ToString();
            string text = value.ToString();
            int id;
            if (!int.TryParse(text, out id)) return text;
            object shown = lookup.LookupListFrom(Web).GetItemById(id)[lookup.LookupField];
            return new SPFieldLookupValue(id, Convert.ToString(shown)).ToString();
        }

        public object this[Guid fieldId]
        {
            get { return this[ParentList.Fields[fieldId].InternalName]; }
            set { this[ParentList.Fields[fieldId].InternalName] = value; }
        }

        public object this[int index]
        {
            get { return this[ParentList.Fields[index].InternalName]; }
            set { this[ParentList.Fields[index].InternalName] = value; }
        }

        /// <summary>
        /// Only the first call does anything in this stub. It gives the item its ID, sets Author if
        /// it is empty, and sets Created. A later Update of a stored item changes nothing, because
        /// its values are already live. SharePoint, unlike this stub, also sets Modified and Editor
        /// on every update and keeps versions where they are enabled.
        /// </summary>
        public void Update() { ParentList.Store(this); }

        /// <summary>
        /// Deletes the item, with the relationship behaviour of the lookups of its web's lists that look
        /// it up: Restrict refuses while an item points to it, Cascade deletes those items too.
        /// </summary>
        public void Delete()
        {
            List<SPListItem> cascade = new List<SPListItem>();
            foreach (SPList list in Web.Lists)
            {
                foreach (SPField field in list.Fields)
                {
                    SPFieldLookup lookup = field as SPFieldLookup;
                    Guid lookupList;
                    if (lookup == null || lookup.RelationshipDeleteBehavior == SPRelationshipDeleteBehavior.None || !Guid.TryParse(lookup.LookupList, out lookupList) || lookupList != ParentList.ID)
                        continue;
                    foreach (SPListItem item in list.Items)
                    {
                        if (!new SPFieldLookupValueCollection(Convert.ToString(item[lookup.InternalName])).Exists(v => v.LookupId == ID))
                            continue;
                        if (lookup.RelationshipDeleteBehavior == SPRelationshipDeleteBehavior.Restrict)
                            throw new SPException("This item cannot be deleted because an item in the \"" + list.Title + "\" list is related to an item in the \"" + ParentList.Title + "\" list.");
                        cascade.Add(item);
                    }
                }
            }
            ParentList.Remove(this);
            foreach (SPListItem item in cascade) item.Delete();
        }
    }

    public class SPListItemCollection : IEnumerable
    {
        private readonly SPList _list;
        private readonly List<SPListItem> _items;
        private readonly List<string> _viewFields;

        internal SPListItemCollection(SPList list, List<SPListItem> items) { _list = list; _items = items; }
        internal SPListItemCollection(SPList list, List<SPListItem> items, List<string> viewFields) : this(list, items) { _viewFields = viewFields; }

        public int Count { get { return _items.Count; } }
        public SPList List { get { return _list; } }
        public SPListItem this[int index] { get { return _items[index]; } }
        public SPListItem Add() { return _list.AddItem(); }

        public SPListItem GetItemById(int id)
        {
            SPListItem item = _items.Find(i => i.ID == id);
            if (item == null) throw new ArgumentException("Item does not exist. It may have been deleted by another user.");
            return item;
        }

        /// <summary>One column per view field of the query (all fields without them), one row per item; null when empty.</summary>
        public DataTable GetDataTable() { return SPQueryEvaluator.GetDataTable(_list, _items, _viewFields); }

        public IEnumerator GetEnumerator() { return _items.ToArray().GetEnumerator(); }
    }

    public class SPAttachmentCollection
    {
        private readonly List<KeyValuePair<string, byte[]>> _files = new List<KeyValuePair<string, byte[]>>();

        public int Count { get { return _files.Count; } }
        public string this[int index] { get { return _files[index].Key; } }
        public void Add(string leafName, byte[] data) { _files.Add(new KeyValuePair<string, byte[]>(leafName, data)); }
    }

    public class SPQuery
    {
        public string Query { get; set; }
        public string ViewFields { get; set; }
        public string ViewAttributes { get; set; }
        public uint RowLimit { get; set; }
        public SPFolder Folder { get; set; }
    }

    public class SPView
    {
        internal SPView(SPList list, string title, string query, uint rowLimit)
        {
            ParentList = list;
            ID = Guid.NewGuid();
            Title = title;
            Query = query;
            RowLimit = rowLimit;
            ViewFields = new SPViewFieldCollection();
        }

        public Guid ID { get; private set; }
        public string Title { get; set; }
        public string Query { get; set; }
        public uint RowLimit { get; set; }
        public SPList ParentList { get; private set; }
        public SPViewScope Scope { get; set; }
        public bool Hidden { get; set; }
        /// <summary>
        /// Fixed at false in this stub, unlike SharePoint, which reports whether the view is
        /// personal to a user.
        /// </summary>
        public bool PersonalView { get { return false; } }
        public string ViewData { get; set; }
        public SPViewFieldCollection ViewFields { get; private set; }
        /// <summary>
        /// Built from the title with spaces removed, for example "All Items" gives
        /// ".../AllItems.aspx". Unlike SharePoint, this URL can change when the title changes.
        /// </summary>
        public string Url { get { return ParentList.RootFolder.Url + "/" + Title.Replace(" ", "") + ".aspx"; } }
        /// <summary>
        /// Does nothing here, because view changes are live in memory. In SharePoint, changes to a
        /// view are kept only once Update is called.
        /// </summary>
        public void Update() { }
    }

    public class SPViewCollection : IEnumerable
    {
        private readonly SPList _list;
        private readonly List<SPView> _views = new List<SPView>();

        internal SPViewCollection(SPList list) { _list = list; }

        public int Count { get { return _views.Count; } }
        public SPView this[int index] { get { return _views[index]; } }

        public SPView this[Guid guid]
        {
            get
            {
                SPView view = _views.Find(v => v.ID == guid);
                if (view == null) throw new ArgumentException("Value does not fall within the expected range.");
                return view;
            }
        }

        /// <summary>
        /// bPaged is ignored in this stub. Order stands in for the default flag: a view made
        /// default goes to index 0, which is what SPList.DefaultView returns.
        /// </summary>
        public SPView Add(string strViewName, System.Collections.Specialized.StringCollection strCollViewFields, string strQuery, uint iRowLimit, bool bPaged, bool bMakeViewDefault)
        {
            SPView view = new SPView(_list, strViewName, strQuery, iRowLimit);
            if (strCollViewFields != null) foreach (string name in strCollViewFields) view.ViewFields.Add(name);
            if (bMakeViewDefault) _views.Insert(0, view); else _views.Add(view);
            return view;
        }

        public IEnumerator GetEnumerator() { return _views.GetEnumerator(); }
    }

    public class SPViewFieldCollection : IEnumerable
    {
        private readonly List<string> _names = new List<string>();

        public int Count { get { return _names.Count; } }
        public string this[int index] { get { return _names[index]; } }
        public void Add(string strField) { _names.Add(strField); }
        public bool Exists(string strField) { return _names.Contains(strField); }

        public string SchemaXml
        {
            get
            {
                StringBuilder sb = new StringBuilder("<ViewFields>");
                foreach (string name in _names) sb.AppendFormat("<FieldRef Name=\"{0}\" />", System.Security.SecurityElement.Escape(name));
                return sb.Append("</ViewFields>").ToString();
            }
        }
        public IEnumerator GetEnumerator() { return _names.GetEnumerator(); }
    }

    public class SPForm
    {
        internal SPForm(string serverRelativeUrl) { ServerRelativeUrl = serverRelativeUrl; }
        public string ServerRelativeUrl { get; private set; }
        public string Url { get { return ServerRelativeUrl; } }
    }

    /// <summary>A list's item forms: NewForm.aspx, EditForm.aspx and DispForm.aspx under its root folder.</summary>
    public class SPFormCollection
    {
        private readonly SPList _list;

        internal SPFormCollection(SPList list) { _list = list; }

        public SPForm this[PAGETYPE type]
        {
            get
            {
                string page;
                switch (type)
                {
                    case PAGETYPE.PAGE_NEWFORM: case PAGETYPE.PAGE_NEWFORMDIALOG: page = "NewForm.aspx"; break;
                    case PAGETYPE.PAGE_EDITFORM: case PAGETYPE.PAGE_EDITFORMDIALOG: page = "EditForm.aspx"; break;
                    case PAGETYPE.PAGE_DISPLAYFORM: case PAGETYPE.PAGE_DISPLAYFORMDIALOG: page = "DispForm.aspx"; break;
                    case PAGETYPE.PAGE_DEFAULTVIEW: page = "AllItems.aspx"; break;
                    default: return null;
                }
                // A new SPForm is built on each read, and page types not named here give null.
                // SharePoint knows more form types than these.
                return new SPForm(_list.RootFolder.ServerRelativeUrl + "/" + page);
            }
        }
    }

    public class SPFolder
    {
        private readonly List<SPFolder> _subFolders = new List<SPFolder>();
        private readonly List<SPFile> _files = new List<SPFile>();
        private readonly Hashtable _properties = new Hashtable();

        internal SPFolder(SPWeb web, SPList list, string url)
        {
            ParentWeb = web;
            List = list;
            Url = url;
            UniqueId = Guid.NewGuid();
        }

        internal SPList List { get; private set; }
        public SPWeb ParentWeb { get; private set; }
        public string Url { get; private set; }
        /// <summary>
        /// Takes the text after the last slash of Url, or all of Url when it has no slash. For
        /// example "Docs/A/B" gives "B".
        /// </summary>
        public string Name { get { return Url == null ? null : Url.Substring(Url.LastIndexOf('/') + 1); } }
        public string ServerRelativeUrl { get { return ParentWeb.ServerRelativeUrl.TrimEnd('/') + "/" + Url; } }
        public Guid UniqueId { get; private set; }
        /// <summary>
        /// A folder counts as existing here only when it belongs to a list.
        /// </summary>
        public bool Exists { get { return List != null; } }
        public Guid ParentListId { get { return List == null ? Guid.Empty : List.ID; } }
        public SPFolder ParentFolder { get; private set; }
        public SPListItem Item { get; internal set; }
        public Hashtable Properties
        {
            get
            {
                // Both counts are rewritten on every read. Each counts only the direct subfolders
                // and files of this folder, not deeper ones.
                _properties["vti_folderitemcount"] = _subFolders.Count + _files.Count;
                _properties["vti_foldersubfolderitemcount"] = _subFolders.Count;
                return _properties;
            }
        }
        public SPFolderCollection SubFolders { get { return new SPFolderCollection(this, _subFolders); } }
        public SPFileCollection Files { get { return new SPFileCollection(this, _files); } }
        public Guid ContainingDocumentLibrary { get { return List != null && List.BaseType == SPBaseType.DocumentLibrary ? List.ID : Guid.Empty; } }

        internal SPFolder AddFolder(string name)
        {
            SPFolder folder = new SPFolder(ParentWeb, List, Url + "/" + name);
            folder.ParentFolder = this;
            _subFolders.Add(folder);
            folder.Item = AddItem(name);
            if (folder.Item != null) folder.Item.Folder = folder;
            return folder;
        }

        internal SPFile AddFile(string name, byte[] content)
        {
            SPFile file = new SPFile(this, Url + "/" + name) { Content = content };
            _files.Add(file);
            AddItem(name);
            return file;
        }

        /// <summary>The list item of a folder or file added here: in SharePoint both are items of their list.</summary>
        private SPListItem AddItem(string name)
        {
            if (List == null) return null;
            // Each folder or file added here also becomes an item of the list, titled with its
            // name. This stub makes no such item when the folder has no list.
            SPListItem item = List.Items.Add();
            item["Title"] = name;
            item.ContainingFolder = this == List.RootFolder ? null : this;
            // Update assigns the new item its ID, so it shows in the list's Items from then on.
            item.Update();
            return item;
        }

        internal SPFolder Find(Guid id)
        {
            if (UniqueId == id) return this;
            foreach (SPFolder folder in _subFolders) { SPFolder found = folder.Find(id); if (found != null) return found; }
            return null;
        }

        internal SPFile FindFile(Guid id)
        {
            SPFile file = _files.Find(f => f.UniqueId == id);
            if (file != null) return file;
            foreach (SPFolder folder in _subFolders) { file = folder.FindFile(id); if (file != null) return file; }
            return null;
        }

        internal object FindByUrl(string serverRelativeUrl)
        {
            if (string.Equals(ServerRelativeUrl, serverRelativeUrl, StringComparison.OrdinalIgnoreCase)) return this;
            SPFile file = _files.Find(f => string.Equals(f.ServerRelativeUrl, serverRelativeUrl, StringComparison.OrdinalIgnoreCase));
            if (file != null) return file;
            foreach (SPFolder folder in _subFolders) { object found = folder.FindByUrl(serverRelativeUrl); if (found != null) return found; }
            return null;
        }
    }

    public class SPFolderCollection : IEnumerable
    {
        private readonly SPFolder _parent;
        private readonly List<SPFolder> _folders;

        internal SPFolderCollection(SPFolder parent, List<SPFolder> folders) { _parent = parent; _folders = folders; }

        public int Count { get { return _folders.Count; } }
        public SPFolder this[int index] { get { return _folders[index]; } }
        /// <summary>
        /// Only the last segment of strUrl is used here, and the folder is always created directly
        /// under this folder. Any path before that segment is dropped, and a duplicate name adds a
        /// second folder.
        /// </summary>
        public SPFolder Add(string strUrl) { return _parent.AddFolder(strUrl.Substring(strUrl.LastIndexOf('/') + 1)); }
        /// <summary>
        /// Enumerates the live list, unlike SPFieldCollection and SPListItemCollection, which
        /// enumerate a copy. Adding a folder while enumerating throws.
        /// </summary>
        public IEnumerator GetEnumerator() { return _folders.GetEnumerator(); }
    }

    public class SPFile
    {
        internal SPFile(SPFolder parent, string url)
        {
            ParentFolder = parent;
            Url = url;
            UniqueId = Guid.NewGuid();
        }

        internal byte[] Content { get; set; }
        public SPFolder ParentFolder { get; private set; }
        public string Url { get; private set; }
        public string Name { get { return Url == null ? null : Url.Substring(Url.LastIndexOf('/') + 1); } }
        public string ServerRelativeUrl { get { return ParentFolder == null ? Url : ParentFolder.ParentWeb.ServerRelativeUrl.TrimEnd('/') + "/" + Url; } }
        public Guid UniqueId { get; private set; }
        public bool Exists { get { return ParentFolder != null; } }
        /// <summary>
        /// Fixed at an empty string in this stub, whatever the file is.
        /// </summary>
        public string ProgID { get { return string.Empty; } }
        /// <summary>
        /// A file added with null content reads here as an empty, read-only stream.
        /// </summary>
        public Stream OpenBinaryStream() { return new MemoryStream(Content ?? new byte[0], false); }
    }

    public class SPFileCollection : IEnumerable
    {
        private readonly SPFolder _parent;
        private readonly List<SPFile> _files;

        internal SPFileCollection(SPFolder parent, List<SPFile> files) { _parent = parent; _files = files; }

        public int Count { get { return _files.Count; } }
        public SPFile this[int index] { get { return _files[index]; } }
        /// <summary>
        /// The overwrite flag is ignored in this stub, and only the text after the last slash is
        /// used as the name. So adding a name twice gives two files. SharePoint instead throws when
        /// a file of that name exists and overwrite is false.
        /// </summary>
        public SPFile Add(string urlOfFile, byte[] file, bool overwrite) { return _parent.AddFile(urlOfFile.Substring(urlOfFile.LastIndexOf('/') + 1), file); }
        /// <summary>
        /// Also enumerates the live list, so adding a file while enumerating throws.
        /// </summary>
        public IEnumerator GetEnumerator() { return _files.GetEnumerator(); }
    }

    public struct SPContentTypeId
    {
        private readonly string _id;
        public SPContentTypeId(string id) { _id = id; }
        public override string ToString() { return _id; }
    }

    public class SPContentType
    {
        public SPContentType(SPContentTypeId id, string name)
        {
            Id = id;
            Name = name;
            FieldLinks = new SPFieldLinkCollection();
        }

        public SPContentTypeId Id { get; private set; }
        public string Name { get; set; }
        public SPFieldLinkCollection FieldLinks { get; private set; }
        public SPFieldCollection Fields { get; internal set; }
        /// <summary>
        /// Does nothing in this stub. SharePoint commits content type changes, including field
        /// links, only through Update.
        /// </summary>
        public void Update() { }
    }

    public class SPContentTypeCollection : IEnumerable
    {
        private readonly List<SPContentType> _types = new List<SPContentType>();

        public int Count { get { return _types.Count; } }
        public SPContentType this[int index] { get { return _types[index]; } }
        /// <summary>
        /// The Id is compared by its string form, so two ids built from the same string match. A
        /// missing id gives null.
        /// </summary>
        public SPContentType this[SPContentTypeId id] { get { return _types.Find(t => t.Id.ToString() == id.ToString()); } }
        public SPContentType Add(SPContentType contentType) { _types.Add(contentType); return contentType; }
        public IEnumerator GetEnumerator() { return _types.GetEnumerator(); }
    }

    public class SPItemEventProperties
    {
        public string WebUrl { get; set; }
        public string RelativeWebUrl { get; set; }
        /// <summary>
        /// Builds a fresh SPSite from WebUrl on every call, so each call gives a new SPWeb.
        /// </summary>
        public SPWeb OpenWeb() { return new SPSite(WebUrl).OpenWeb(RelativeWebUrl); }
    }

    /// <summary>
    /// All four callbacks are empty here. A feature receiver only does something when it overrides
    /// them.
    /// </summary>
    public class SPFeatureReceiver
    {
        public virtual void FeatureActivated(SPFeatureReceiverProperties properties) { }
        public virtual void FeatureDeactivating(SPFeatureReceiverProperties properties) { }
        public virtual void FeatureInstalled(SPFeatureReceiverProperties properties) { }
        public virtual void FeatureUninstalling(SPFeatureReceiverProperties properties) { }
    }

    public class SPFeature
    {
        public SPFeature(object parent) { Parent = parent; }
        public object Parent { get; private set; }
    }

    public class SPFeatureReceiverProperties
    {
        public SPFeatureReceiverProperties(SPFeature feature) { Feature = feature; }
        public SPFeature Feature { get; private set; }
    }
}
