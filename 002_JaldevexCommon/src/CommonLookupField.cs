/*
 * Base class for custom SharePoint lookup columns: it keeps its extra settings through a
 * CommonFieldHelper, renders values as text and HTML, and builds the selectable items from the
 * lookup list. The filter settings (list view, subfolder and document view mode) are gathered by
 * GetFilterParam into a FilterParam. GetFilterQueryStatic turns that into an SPQuery. The query
 * runs inside OpenLookupWebWithParams, which opens the lookup web when it is not the current one,
 * finds the list and target field, calls a delegate and then closes only the web it opened.
 * DataSource caches its DataView until UpdateDataSource clears it, and Helper is created lazily
 * and registers the custom properties on first use, which the constructors trigger.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Data;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;

namespace Jaldevex.Common
{
	/// <summary>
	/// Use Helper to save field properties.
	/// </summary>
	public abstract class CommonLookupField : SPFieldLookup, ICommonColumn 
	{
		#region GetFieldValueAsHTML & GetFieldValueAsText

		/// <summary>
		/// Passes a delegate for the base text conversion to CommonFieldHelper along with the raw
		/// value; any exception from the base conversion turns into an empty string.
		/// </summary>
		public override string GetFieldValueAsText(object value)
		{
			return CommonFieldHelper.GetFieldValueAsText(
				delegate
				{
					return GetFieldValueAsTextWithoutException(value);
				},
				value);
		}

		public override string GetFieldValueAsHtml( object value )
		{
			// Custom link rendering is used only as a fallback, when the base produced empty HTML
			// for a non-null value.
			string result = base.GetFieldValueAsHtml(value);
			if (string.IsNullOrEmpty(result) && null != value)
			{
				result = FixCrossSiteLookupHtml(value);
			}
			return result;
		}

		/// <summary>
		/// Builds one anchor per looked-up item, pointing at the lookup list's display form in the
		/// lookup web. For example, the value "3;#Alpha;#7;#Beta" gives two anchors joined by "; ",
		/// with ID=3 and ID=7 in their URLs and the encoded texts Alpha and Beta.
		/// </summary>
		string FixCrossSiteLookupHtml(object value)
		{
			string result = "";
			if (null != value)
			{
				SPList parentList = ParentList;
				// Only cross-web lookups are handled here; with no parent list, or a lookup in the
				// parent list's own web, the empty result is returned unchanged.
				if (null == parentList || LookupWebId.Equals(parentList.ParentWeb.ID))
				{
					return result;
				}
				// Any exception while parsing the value or building the markup is swallowed,
				// leaving result as the empty string.
				try
				{
					SPFieldLookupValueCollection col = new SPFieldLookupValueCollection( value.ToString() );
					if (null == col)
					{
						return string.Empty;
					}
					// The form URL is computed once per field instance; if access is denied it is
					// cached as "", so later calls return "" without opening the web again.
					if (null == m_dispFormUrl)
					{
						SecurityUtility.RunWithoutAccessDenied(
							delegate //elevated
							{
								// Requires an HTTP context, and the lookup web is opened within
								// the current site collection.
								using (SPWeb web = SPContext.Current.Site.OpenWeb(LookupWebId))
								{
									m_dispFormUrl = web.Url + "/_layouts/listform.aspx?PageType=4&ListId=" + LookupList;
								}
							},
							delegate(UnauthorizedAccessException ex) //catch
							{
								m_dispFormUrl = "";
							} );
					}
					if (string.IsNullOrEmpty(m_dispFormUrl))
					{
						return "";
					}
					StringBuilder buffer = new StringBuilder();
					for (int i = 0; i < col.Count; i++)
					{
						if (i > 0)
						{
							buffer.Append("; ");
						}
						string lookupItemUrl = m_dispFormUrl + "&ID=" + col[i].LookupId + "&RootFolder=*";
						buffer.Append("<a ");
						// Outside a dialog, onclick opens the form in a popup and returns false so
						// the href is not followed; inside a dialog only the plain href is used.
						if (!SPContext.Current.IsPopUI)
						{
							buffer.Append("onclick=\"OpenPopUpPage('");
							buffer.Append(lookupItemUrl);
							buffer.Append("', RefreshPage); return false;\" ");
						}
						buffer.Append("href=\"");
						buffer.Append(lookupItemUrl);
						buffer.Append("\">");
						// Only the item's display text is HTML-encoded before it goes between the
						// anchor tags.
						buffer.Append(SPHttpUtility.HtmlEncode(col[i].LookupValue) );
						buffer.Append("</a>");
					}
					result = buffer.ToString();
				}
				catch
				{
				}
			}
			return result;
		}
		/// <summary>
		/// Per-instance cache of the display form URL: null means not computed yet, and "" means
		/// unavailable.
		/// </summary>
		string m_dispFormUrl = null;

		/// <summary>
		/// Runs the base conversion through TryCatch.RunWithoutException; if it throws, the preset
		/// "" is returned.
		/// </summary>
		string GetFieldValueAsTextWithoutException(object value)
		{
			string result = "";
			TryCatch.RunWithoutException(
				delegate 
				{
					result = base.GetFieldValueAsText(value);
				} );
			return result;
		}
		#endregion	//*** GetFieldValueAsHTML & GetFieldValueAsText

		#region Filter item
		/// <summary>
		/// Return item ID array of filtered items.
		/// </summary>
		protected internal virtual IList<int> FilteredItemIds
		{
			get
			{
				// Runs GetFilteredItemIds in the lookup web with the current filter settings. A
				// null result (lookup list unset, or web, list or field not found) becomes an
				// empty list, so callers never get null.
				IList<int> itemIds = OpenLookupWebWithParams<IList<int>>(this,
					GetFilteredItemIds,
					GetFilterParam());
				if (null == itemIds)
				{
					itemIds = new List<int>();
				}
				return itemIds;
			}
		}
		IList<int> GetFilteredItemIds(SPWeb web, SPList list, SPField field, object param)
		{
			FilterParam filter = (FilterParam)param;

			List<int> result = new List<int>();
			SPQuery query = GetFilterQuery(web, list, field, filter);
			// Only the ID column is requested because only IDs are collected.
			query.ViewFields = "<FieldRef Name='ID'/>";
			SPListItemCollection itemCol = list.GetItems(query);
			DataTable dt = itemCol.GetDataTable();
			if (null != dt)
			{
				// Counts rows of the DataTable but reads each ID from the item collection at the
				// same index, so both must list the same items in the same order.
				for (int i = 0; i < dt.Rows.Count; i++)
				{
					result.Add(itemCol[i].ID);
				}
			}
			return result;
		}
		private FilterParam GetFilterParam()
		{
			// The view ID is passed only when UseFilterByListView is set, and the folder ID only
			// when UseFilterBySubFolder is set; otherwise the folder is 0, which
			// GetFilterQueryStatic treats as no folder restriction.
			return new FilterParam
			{
				ViewId = UseFilterByListView ? ListViewFilter : null,
				DocumentViewMode = DocumentViewMode,
				FolderId = UseFilterBySubFolder ? SubFolderFilter : DEFAULT_FILTER_SUBFOLDER,
			};
		}

		/// <summary>
		/// Build query to fetch items in source list.
		/// The query is built from filter (ListView), scope, and order-by.
		/// </summary>
		/// <param name="web"></param>
		/// <param name="list"></param>
		/// <param name="field"></param>
		/// <param name="param"></param>
		/// <returns></returns>
		public virtual SPQuery GetFilterQuery(SPWeb web, SPList list, SPField field, FilterParam param)
		{
			return GetFilterQueryStatic(web, list, field, param);
		}
		/// <summary>
		/// Use GetFilterQuery( SPWeb, SPList, SPField, FilterParam) instead.
		/// </summary>
		/// <param name="web"></param>
		/// <param name="list"></param>
		/// <param name="field"></param>
		/// <param name="viewId"></param>
		/// <returns></returns>
		[Obsolete("User GetFilterQuery( SPWeb, SPList, SPField, FilterParam) instead.")]
		public virtual SPQuery GetFilterQuery(SPWeb web, SPList list, SPField field, string viewId)
		{
			// Leaves FolderId at 0, so there is no folder restriction, and DocumentViewMode at the
			// enum's default value.
			FilterParam param = new FilterParam
			{
				ViewId = viewId,
			};
			return GetFilterQueryStatic(web, list, field, param);
		}
		internal static SPQuery GetFilterQueryStatic(SPWeb targetWeb, SPList sourceList, SPField sourceField, object param)
		{
			// Builds the query in this order: the view's CAML and scope, then for document
			// libraries the scope and folder rules, then the Scope attribute and a fallback
			// ordering.
			FilterParam filter = (FilterParam)param;
			string viewId = filter.ViewId;
			SPQuery query = new SPQuery();
			SPViewScope scope = SPViewScope.Default;
			//View
			if ( ! string.IsNullOrEmpty( viewId ) )
			{
				SPView view = null;
				try
				{
					// An invalid GUID or a missing view throws; the exception is caught and view
					// stays null, so no view filter is applied.
					view = sourceList.Views[ new Guid(viewId) ];
				}
				catch {}

				if ( null != view )
				{
					// The view's CAML where/order text and its scope are copied; its row limit and
					// fields are not.
					query.Query  = view.Query;
					scope = view.Scope;
				}
			}
			//View When document library.
			if (SPBaseType.DocumentLibrary == sourceList.BaseType)
			{
				// In document libraries the view mode overrides any scope taken from the view; for
				// example, ItemsOnlyRecursively gives Recursive. A mode not listed keeps the
				// earlier scope.
				switch(filter.DocumentViewMode)
				{
				case LookupDocumentViewMode.ItemsAndFolders:
					scope = SPViewScope.Default;  //default.
					break;
				case LookupDocumentViewMode.ItemsAndFoldersRecursively:
					scope = SPViewScope.RecursiveAll;
					break;
				case LookupDocumentViewMode.ItemsOnly:
					scope = SPViewScope.FilesOnly;
					break;
				case LookupDocumentViewMode.ItemsOnlyRecursively:
					scope = SPViewScope.Recursive;
					break;
				case LookupDocumentViewMode.FoldersOnly:
					scope = SPViewScope.Default;  //default.
					break;
				case LookupDocumentViewMode.FoldersOnlyRecursively:
					scope = SPViewScope.RecursiveAll;
					break;
				}
				// The folder-only modes add a condition that the content type equals "Folder",
				// ANDed onto any view query; if the list has no content type field, no condition
				// is added.
				switch(filter.DocumentViewMode)
				{
				case LookupDocumentViewMode.FoldersOnly:
				case LookupDocumentViewMode.FoldersOnlyRecursively:
					SPField fieldType = Utility.GetFieldById(sourceList.Fields, FieldUtility.FieldID_contentType);
					if (null != fieldType)
					{
						string typeOperand = QueryBuilder.BuildQueryOperand(fieldType, "Folder", QueryBuilder.ArithmeticOperator.Eq);
						QueryBuilder.AppendQueryOperandToQuery(query, typeOperand, QueryBuilder.ArithmeticOperator.And);
					}
					break;
				}
				// A positive FolderId limits the query to that folder. Zero or a negative ID, an
				// item that cannot be loaded, or an item that is not a folder all leave the query
				// unrestricted.
				if (0 < filter.FolderId)
				{
					SPListItem item = null;
					try
					{
						item = sourceList.GetItemById(filter.FolderId);
					}
					catch
					{
					}
					if (null != (null == item ? null : item.Folder))
					{
						query.Folder = item.Folder;
					}
				}
			}
			//Order By.
			if (!(scope == SPViewScope.Default))
			{
				// The attribute is written only for non-default scopes; for example, Recursive
				// gives Scope="Recursive".
				query.ViewAttributes = string.Format("Scope=\"{0}\"", scope);
			}

			if (string.IsNullOrEmpty(query.Query) || -1 == query.Query.IndexOf("<OrderBy>"))
			{
				// When the query has no ordering, items are sorted by the lookup field's internal
				// name; an ordering that comes from a view is kept as it is.
				query.Query += string.Format("<OrderBy><FieldRef Name=\"{0}\"/></OrderBy>", sourceField.InternalName);
			}
			return query;
		}

		/// <summary>
		/// Carries the filter settings through the delegates, which pass them as object and cast
		/// them back.
		/// </summary>
		public class FilterParam
		{
			public LookupDocumentViewMode DocumentViewMode { get; set; }
			public int FolderId { get; set; }
			public string ViewId { get; set; }
		}

		#endregion	//*** Filter item

		#region column properties
		/// <summary>
		/// Set true if items with duplicated value in lookup field are not wanted to be shown.
		/// </summary>
		protected virtual bool RemoveDuplicatedItems
		{
			get
			{
				// Overrides that return true make GetDataSource keep only the first item for each
				// repeated text value.
				return false;
			}
		}

		public override bool AllowMultipleValues
		{
			get
			{
				return base.AllowMultipleValues;
			}
			set
			{
				// Acts only on a real change. Switching to multiple values sets Mult, marks the
				// column unsortable, swaps in the multi type name and clears BaseRenderingType;
				// switching back restores the single type name and clears Sortable.
				TryCatch.Run(
					delegate
					{
						if ( value != AllowMultipleValues )
						{
							Helper.SetFieldAttributeValue( "Mult", value );
							if ( value )
							{
								Helper.SetFieldAttributeValue( "Sortable", "FALSE" );
								Helper.SetFieldAttributeValue( "Type", LookupMultiFieldTypeName );
								Helper.SetFieldAttributeValue( "BaseRenderingType", null );
							}
							else
							{
								Helper.SetFieldAttributeValue( "Sortable", null );
								Helper.SetFieldAttributeValue( "Type", LookupFieldTypeName );
							}
						}
					} );
			}
		}
		/// <summary>
		/// Subclasses supply the Type attribute values written when AllowMultipleValues changes.
		/// </summary>
		protected abstract string LookupFieldTypeName { get; }
		protected abstract string LookupMultiFieldTypeName { get; }

		internal static readonly string PROPERTY_FILTER_LISTVIEW = "ListViewFilter";
		/// <summary>
		/// ID of list View: Guid.
		/// </summary>
		public string ListViewFilter
		{
			get
			{
				// The stored view GUID string is used only while UseFilterByListView is true.
				return (string)Helper.GetPropertyValue(PROPERTY_FILTER_LISTVIEW);
			}
			set
			{
				Helper.SetPropertyValue(PROPERTY_FILTER_LISTVIEW, value, false);
			}
		}
		internal static readonly string PROPERTY_FILTER_USEBYLISTVIEW = "UseFilterByListView";
		public bool UseFilterByListView
		{
			get
			{
				return (bool)Helper.GetPropertyValue(PROPERTY_FILTER_USEBYLISTVIEW, false);
			}
			set
			{
				Helper.SetPropertyValue(PROPERTY_FILTER_USEBYLISTVIEW, value, false);
			}
		}

		internal static readonly string PROPERTY_PICKER_USEPICKERDIALOG = "UsePickerDialog";
		public virtual bool UsePickerDialog
		{
			get
			{
				return (bool)Helper.GetPropertyValue(PROPERTY_PICKER_USEPICKERDIALOG, false);
			}
			set
			{
				Helper.SetPropertyValue(PROPERTY_PICKER_USEPICKERDIALOG, value, false);
			}
		}
		internal static readonly string PROPERTY_PICKER_SHOWFIELDS = "PickerShowFields";
		/// <summary>
		/// Field internal name that shows in lookup popup dialog.
		/// </summary>
		public virtual List<string> PickerShowFields
		{
			get
			{
				// An empty or unparsable stored value yields an empty list, never null.
				return DeserializeFieldNames((string)Helper.GetPropertyValue(PROPERTY_PICKER_SHOWFIELDS));
			}
			set
			{
				// A null or empty list is stored as "".
				Helper.SetPropertyValue(PROPERTY_PICKER_SHOWFIELDS, SerializeFieldNames(value), false);
			}
		}
		internal static readonly string PROPERTY_FILTER_USEBYSUBFOLDER = "UseFilterBySubFolder";
		public bool UseFilterBySubFolder
		{
			get
			{
				return (bool)Helper.GetPropertyValue(PROPERTY_FILTER_USEBYSUBFOLDER, false);
			}
			set
			{
				Helper.SetPropertyValue(PROPERTY_FILTER_USEBYSUBFOLDER, value, false);
			}
		}
		internal static readonly string PROPERTY_FILTER_SUBFOLDER = "SubFolder";
		public int SubFolderFilter
		{
			get
			{
				// The item ID of the folder to filter by; the default 0 means no folder.
				return (int)Helper.GetPropertyValue(PROPERTY_FILTER_SUBFOLDER, DEFAULT_FILTER_SUBFOLDER);
			}
			set
			{
				Helper.SetPropertyValue(PROPERTY_FILTER_SUBFOLDER, value, false);
			}
		}

		internal static readonly LookupDocumentViewMode DEFAULT_DOCUMENTVIEWMODE = LookupDocumentViewMode.ItemsAndFolders;
		internal static readonly string PROPERTY_DOCUMENTVIEWMODE = "DocumentViewMode";
		public LookupDocumentViewMode DocumentViewMode
		{
			get
			{
				// Stored as an int and cast back to the enum; the default is ItemsAndFolders.
				return (LookupDocumentViewMode)(int)Helper.GetPropertyValue(PROPERTY_DOCUMENTVIEWMODE, (int)DEFAULT_DOCUMENTVIEWMODE);
			}
			set
			{
				Helper.SetPropertyValue(PROPERTY_DOCUMENTVIEWMODE, (int)value, false);
			}
		}

		protected internal static readonly string PROPERTY_DATABASEMODE = "DatabaseMode";
		public virtual DatabaseMode DatabaseMode
		{
			get
			{
				// Stored as an int, with 0 as the default.
				return (DatabaseMode)(int)Helper.GetPropertyValue(PROPERTY_DATABASEMODE, DEFAULT_DATABASEMODE);
			}
			set
			{
				Helper.SetPropertyValue(PROPERTY_DATABASEMODE, (int)value, false);
			}
		}
		public const int DEFAULT_DATABASEMODE = 0;

		public const int DEFAULT_FILTER_SUBFOLDER = 0;
		#endregion	//*** column properties

		#region Picker

		public const string PROPERTY_LOOKUPEDITITEM = "LookupEditItem";
		public const bool DEFAULT_LOOKUPEDITITEM = false;
		public bool LookupEditItem
		{
			get
			{
				return (bool)Helper.GetPropertyValue(PROPERTY_LOOKUPEDITITEM, DEFAULT_LOOKUPEDITITEM);
			}
			set
			{
				Helper.SetPropertyValue(PROPERTY_LOOKUPEDITITEM, value);
			}
		}

		public const string PROPERTY_ROWLIMIT = "PickerRowLimit";
		public const string DEFAULT_ROWLIMIT = "0";
		public string PickerRowLimit
		{
			get
			{
				// Kept as a string; ToPickerData parses it, and a non-numeric value gives 0.
				return (string)Helper.GetPropertyValue(PROPERTY_ROWLIMIT, DEFAULT_ROWLIMIT);
			}
			set
			{
				Helper.SetPropertyValue(PROPERTY_ROWLIMIT, value);
			}
		}

		#endregion	//*** Picker

		#region initialization / update
		public CommonLookupField(SPFieldCollection fields, string fieldName) : base(fields, fieldName)
		{
			// Going through Helper creates the helper and registers the custom properties before
			// Init runs.
			Helper.Init();
		}
		public CommonLookupField(SPFieldCollection fields, string typeName, string displayName) : base(fields, typeName, displayName)
		{
			Helper.Init();
		}

		/// <summary>
		/// If the lookup target is the field's own list, the List attribute is rewritten in braced
		/// GUID form; the match is an exact string comparison. Dependent lookups are created and
		/// the helper's post-add step runs only after the base add.
		/// </summary>
		public override void OnAdded(SPAddFieldOptions op)
		{
			if ( null != ParentList )
			{
				string listId = ParentList.ID.ToString("B");
				if ( listId.Equals( LookupList ) )
				{
					Helper.SetFieldAttributeValue( "List", listId );
				}
			}
			base.OnAdded(op);
			CommonLookupFieldEditor.CreateDependentLookupsOnFieldAdded(this); 

			Helper.AfterFieldAdded();
		}
		public override void Update()
		{
			// The helper's before and after steps wrap the base update in this order.
			Helper.BeforeUpdate();
			base.Update();
			Helper.AfterUpdate();
		}

		public override void OnUpdated()
		{
			base.OnUpdated();
			Helper.OnUpdated();
		}
		public void UpdateDataSource()
		{
			// Clears the cached view, so the next DataSource access queries the lookup list again.
			_dataSource = null;
		}
		#endregion	//*** initialization / update

		#region OpenLookupWeb
		/// <summary>
		/// Delegate to work with the Lookup Reference Web object.
		/// </summary>
		/// <param name="web"></param>
		/// <param name="list"></param>
		/// <param name="field"></param>
		public delegate void OpenLookupWebDelegate(SPWeb web, SPList list, SPField field);
		/// <summary>
		/// Adapts a delegate that returns nothing to the generic overload, returning null.
		/// </summary>
		public static void OpenLookupWeb(SPFieldLookup fieldSelf, OpenLookupWebDelegate fnDelegate)
		{
			OpenLookupWebWithParams<object>(
				fieldSelf,
				delegate(SPWeb web, SPList list, SPField field, object param)
				{
					fnDelegate(web, list, field);
					return null;
				}, null);
		}
		
		protected internal delegate T OpenLookupWebWithParamsDelegate<T>(SPWeb web, SPList list, SPField field, object param);

		protected internal static T OpenLookupWebWithParams<T>(CommonLookupPickerData pickerData, OpenLookupWebWithParamsDelegate<T> fnDelegate, object param)
		{
			return OpenLookupWebWithParams<T>(pickerData.WebId, pickerData.ListId, pickerData.FieldName, fnDelegate, param);
		}

		protected internal static T OpenLookupWebWithParams<T>(SPFieldLookup fieldSelf, OpenLookupWebWithParamsDelegate<T> fnDelegate, object param)
		{
			T result = default(T);
			// An empty LookupList returns default(T) without opening anything; a value that is not
			// a GUID makes the Guid constructor throw FormatException.
			if (!string.IsNullOrEmpty( fieldSelf.LookupList) )
			{
				result = OpenLookupWebWithParams<T>( fieldSelf.LookupWebId, new Guid(fieldSelf.LookupList), fieldSelf.LookupField, fnDelegate, param );
			}
			return result;
		}
		/// <summary>
		/// Returns default(T) when either ID is empty, or when the list or field is not found. The
		/// current context web is reused and never closed; only a web opened here is closed in
		/// finally. A FileNotFoundException yields default(T), while other exceptions propagate
		/// after cleanup.
		/// </summary>
		protected internal static T OpenLookupWebWithParams<T>(Guid webId, Guid listId, string fieldInternalName, OpenLookupWebWithParamsDelegate<T> fnDelegate, object param)
		{
			T result = default(T);
			bool isOpenedWeb = false;
			if (!webId.Equals(Guid.Empty) && !listId.Equals(Guid.Empty))
			{
				SPWeb currentWeb = SPContext.Current.Web;
				isOpenedWeb = !currentWeb.ID.Equals(webId);
				SPWeb web = null;
				try
				{
					if (isOpenedWeb)
					{
						web = SPContext.Current.Site.OpenWeb(webId);
					}
					else
					{
						web = currentWeb;
					}
					SPList list = Utility.GetListById(web.Lists, listId);
					if (null != list)
					{
						if (string.IsNullOrEmpty(fieldInternalName))
						{
							// With no field name given, the Title field is used as the target.
							fieldInternalName = "Title";
						}
						SPField field = Utility.GetFieldByInternalName(list.Fields, fieldInternalName);

						if (null != field)
						{
							result = fnDelegate(web, list, field, param);
						}
					}
				}
				catch (System.IO.FileNotFoundException)
				{
				}
				finally
				{
					if (isOpenedWeb && null != web)
					{
						web.Close();
					}
				}
			}
			return result;
		}
		#endregion	//*** OpenLookupWeb

		#region Default value
		/// <summary>
		/// Summary for the 'DefaultValue' property.
		/// </summary>
		public override object DefaultValueTyped
		{
			get
			{
				return GetDefaultValueTyped();
			}
		}

		/// <summary>
		/// DefaultValue is matched against the lookup field's values in the lookup list, not
		/// against item IDs; the result is null when there is no default or nothing matches.
		/// </summary>
		public object GetDefaultValueTyped()
		{
			object ret = null;
			if (!string.IsNullOrEmpty(DefaultValue))
			{
				OpenLookupWeb(this,
					delegate(SPWeb web, SPList list, SPField field)
					{
						if (AllowMultipleValues)
						{
							ret = GetDefaultMultiValueTyped(list, field, DefaultValue);
						}
						else
						{
							ret = GetDefaultSingleValueTyped(list, field, DefaultValue);
						}
					});
			}
			return ret;
		}

		protected internal static SPFieldLookupValueCollection GetDefaultMultiValueTyped( SPList list, SPField field, string defValue )
		{
			SPFieldLookupValueCollection result = null;
			SPQuery query = new SPQuery();
			// Values are split on ';', trimmed, and empty entries are skipped; for example,
			// "Alpha; Beta" gives an Eq Alpha OR Eq Beta query.
			string[] defVals = defValue.Split( new char[]{ ';' } );
			for ( int i = 0; i < defVals.Length; i++ )
			{
				string val = defVals[i].Trim();
				if ( string.IsNullOrEmpty( val ) )
				{
					continue;
				}
				// build query
				string subQuery = QueryBuilder.BuildQueryOperand( field, val, QueryBuilder.ArithmeticOperator.Eq );
				QueryBuilder.AppendQueryOperandToQuery( query, subQuery, QueryBuilder.ArithmeticOperator.Or );
			}
			SPListItemCollection itemCol = list.GetItems( query );
			for ( int i = 0; i < itemCol.Count; i++ )
			{
				SPListItem item = itemCol[i];
				object val = item[field.Id];
				if ( null != val )
				{
					// The collection is created only when a value is found, so no match returns
					// null rather than an empty collection.
					if ( null == result )
					{
						result = new SPFieldLookupValueCollection();
					}
					result.Add(new SPFieldLookupValue(item.ID, val.ToString()));
				}
			}
			return result;
		}

		protected internal static SPFieldLookupValue GetDefaultSingleValueTyped( SPList list, SPField field, string defValue )
		{
			SPFieldLookupValue result = null;
			// build query
			SPQuery query = new SPQuery();
			string subQuery = QueryBuilder.BuildQueryOperand( field, defValue, QueryBuilder.ArithmeticOperator.Eq );
			QueryBuilder.AppendQueryOperandToQuery( query, subQuery, QueryBuilder.ArithmeticOperator.And );
			SPListItemCollection itemCol = list.GetItems( query );
			// If several items match, only the first one returned is used.
			if ( 0 < itemCol.Count )
			{
				SPListItem item = itemCol[0];
				object val = item[field.Id];
				if ( null != val )
				{
					result = new SPFieldLookupValue(item.ID, val.ToString());
				}
			}
			return result;
		}
		#endregion

		#region DataSource

		private DataView _dataSource;
		public DataView DataSource
		{
			// Built lazily with an int ValueField holding the item ID and a string TextField. An
			// optional single-value field gets a leading row with ID 0 and the localized "none"
			// text.
			get
			{
				if (_dataSource == null)
				{
					DataTable clone = new DataTable();
					clone.Locale = CultureInfo.InvariantCulture;
					clone.Columns.Add(new DataColumn("ValueField", typeof(int)));
					clone.Columns.Add(new DataColumn("TextField", typeof(string)));
					if (!Required && !AllowMultipleValues)
					{
						DataRow row = clone.NewRow();
						row[0] = 0;
						row[1] = SPResource.GetString("LookupFieldNoneOption");
						clone.Rows.Add(row);
					}
					// The prepared table is passed in as the parameter and filled by
					// GetDataSource. If the lookup web or list cannot be opened it stays as prepared.
					clone = OpenLookupWebWithParams<DataTable>(this, GetDataSource, clone) ?? clone;
					// The cached view stays in use until UpdateDataSource clears it.
					_dataSource = new DataView(clone);
				}
				return _dataSource;
			}
		}

		/// <summary>
		/// Fills the table it is given with rows holding the item ID and the field text, skipping
		/// items whose text is empty. Items come in the same filter and order as the filter query.
		/// </summary>
		DataTable GetDataSource(SPWeb web, SPList list, SPField field, object param)
		{
			DataTable dataSource = (DataTable)param;
			string viewId = ListViewFilter;

			SPQuery query = GetFilterQuery(web, list, field, GetFilterParam());
			SPListItemCollection itemCol = list.GetItems(query);
			Hashtable dupchecker = new Hashtable();
			foreach (SPListItem item in itemCol)
			{
				string textFullValue = Utility.GetItemValueAsText(item, field);
				if (!string.IsNullOrEmpty(textFullValue))
				{
					bool isValid = true;

					//Remove duplicated items.
					if ( isValid && RemoveDuplicatedItems )
					{
						// The Hashtable indexer returns null for a missing key, so the first item
						// with each text is kept and later ones are dropped.
						if ( null == dupchecker[ textFullValue ] )
						{
							dupchecker[ textFullValue ] = new Object();
						}
						else
						{
							isValid = false;
						}
					}
					if ( isValid )
					{
						DataRow dataRow = dataSource.NewRow();
						dataRow[0] = item.ID;
						dataRow[1] = textFullValue;
						dataSource.Rows.Add( dataRow );
					}
				}
			}
			return dataSource;
		}
		#endregion

		#region ICommonColumn methods
		public override BaseFieldControl FieldRenderingControl
		{
			[Microsoft.SharePoint.Security.SharePointPermission(System.Security.Permissions.SecurityAction.LinkDemand, ObjectModel = true)]
			get
			{
				// The picker dialog setting takes priority, then multiple values, then the
				// single-value control.
				BaseFieldControl result = null;
				if (UsePickerDialog)
				{
					result = new CommonLookupFieldWithPicker();
				}
				else if (AllowMultipleValues)
				{
					result = new CommonMultipleLookupFieldControl();
				}
				else
				{
					result = new CommonLookupFieldControl();
				}
				result.FieldName = InternalName;
				return result;
			}
		}

		public CommonFieldHelper Helper
		{
			get
			{
				// The helper is assigned before the properties are registered, so the Helper calls
				// made during registration reuse this instance instead of recursing.
				if (_helper == null)
				{
					_helper = new CommonFieldHelper(this);
					RegisterFieldCustomProperties();
				}
				return _helper;
			}
		}

		/// <summary>
		/// Overrides can register more properties; among the properties here, only DocumentViewMode
		/// is registered with an explicit default.
		/// </summary>
		protected virtual void RegisterFieldCustomProperties()
		{
			//column properties.
			Helper.RegisterFieldProperty(PROPERTY_FILTER_LISTVIEW, false);
			Helper.RegisterFieldProperty(PROPERTY_FILTER_USEBYLISTVIEW, false);
			Helper.RegisterFieldProperty(PROPERTY_PICKER_USEPICKERDIALOG, false);
			Helper.RegisterFieldProperty(PROPERTY_PICKER_SHOWFIELDS, false);
			Helper.RegisterFieldProperty(PROPERTY_FILTER_USEBYSUBFOLDER, false);
			Helper.RegisterFieldProperty(PROPERTY_FILTER_SUBFOLDER, false);
			Helper.RegisterFieldProperty(PROPERTY_DOCUMENTVIEWMODE, false, (int)DEFAULT_DOCUMENTVIEWMODE);
			Helper.RegisterFieldProperty(PROPERTY_DATABASEMODE, false);
			//picker properties.
			Helper.RegisterFieldProperty(PROPERTY_LOOKUPEDITITEM, false);
			Helper.RegisterFieldProperty(PROPERTY_ROWLIMIT, false);
			
		}
		public virtual CommonLookupPickerData ToPickerData()
		{
			// When no show fields are stored, the lookup field name is shown. The view and folder
			// filters are copied only when their flags are set, and a row limit that cannot be
			// parsed becomes 0.
			CommonLookupPickerData result = new CommonLookupPickerData(LookupWebId, LookupList, LookupField);
			List<string> fields = PickerShowFields;
			result.ShowFields.AddRange(fields);
			if (result.ShowFields.Count == 0)
			{
				result.ShowFields.Add(result.FieldName);
			}
			if (UseFilterByListView)
			{
				result.FilterViewId = ListViewFilter;
			}
			if (UseFilterBySubFolder)
			{
				result.FilterFolderId = SubFolderFilter;
			}
			int rowCount = 0;
			int.TryParse(PickerRowLimit, out rowCount);
			result.RowLimit = rowCount;
			result.DocumentViewMode = (int)DocumentViewMode;
			return result;
		}

		#endregion	//***ICommonColumn methods

		#region Properties

		/// <summary>
		/// Always returns a list: an empty input, or a null deserialization result, gives an empty
		/// list.
		/// </summary>
		internal static List<string> DeserializeFieldNames(string fieldNames)
		{
			List<string> selectedFieldsIntenalNames = null;
			if (!string.IsNullOrEmpty(fieldNames))
			{
				selectedFieldsIntenalNames = (List<string>)CommonLookupPickerData.Deserialize(fieldNames, typeof(List<string>));
			}
			if (null == selectedFieldsIntenalNames)
			{
				selectedFieldsIntenalNames = new List<string>();
			}
			return selectedFieldsIntenalNames;
		}
		/// <summary>
		/// Serializes with CommonLookupPickerData, the counterpart of DeserializeFieldNames; a null
		/// or empty list gives "".
		/// </summary>
		internal static string SerializeFieldNames(List<string> selectedFieldsIntenalNames)
		{
			string result = "";
			if (null != selectedFieldsIntenalNames && 0 < selectedFieldsIntenalNames.Count)
			{
				result = CommonLookupPickerData.Serialize(selectedFieldsIntenalNames, typeof(List<string>));
			}
			return result;
		}

		#endregion	//*** Properties

		#region field values
		/// <summary>
		/// Backing field for Helper, created on its first access.
		/// </summary>
		private CommonFieldHelper _helper;
		#endregion


	}
}
