/*
 * Carries the settings of a lookup picker dialog and round-trips them as XML text through
 * XmlSerializer. These include the source web, list and field, the view and folder filters, the
 * row limit, extra display fields and paired not-equal filters. GetFilterQuery opens the lookup
 * web through CommonLookupField.OpenLookupWebWithParams, which calls back into BuildFilterQuery.
 * That method starts from the field's own filter query and ANDs one not-equal condition per stored
 * pair. Web and list IDs are kept as brace-format strings, so an empty GUID is held as an empty
 * string.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.ComponentModel;

using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using System.Xml.Serialization;
using System.IO;

namespace Jaldevex.Common
{
    public class CommonLookupPickerData
    {
        #region Fields

        private string _fieldName;
        private List<string> _fields;

        /// <summary>
        /// Parallel lists: the name at a given index pairs with the value at the same index, and
        /// AddFilterCondition_NotEqual appends to both together to keep them aligned.
        /// </summary>
        private List<string> _filteredFieldNames_NotEquals;
        private List<string> _filteredFieldValues_NotEquals;
        private string _listId;

        private int _rowLimit;
        private string _viewId;
        private string _webId;

        #endregion

        #region Constructors

        /// <summary>
        /// Strings start empty so FieldName and FilterViewId don't read as null after construction.
        /// </summary>
        public CommonLookupPickerData()
        {
            _listId = "";
            _webId = "";
            _fieldName = "";
            _viewId = "";
        }

        public CommonLookupPickerData(Guid webId, string listId, string fieldName)
        {
            _listId = "";
            _webId = "";
            _fieldName = "";
            _viewId = "";

            // WebId goes through its setter to get brace formatting, while listId is stored as
            // given; it must therefore be GUID text or empty for ListId to parse.
            WebId = webId;
            _listId = listId;
            _fieldName = fieldName;
        }

        #endregion

        #region Methods

        public void AddFilterCondition_NotEqual(string fieldName, string fieldValue)
        {
            FieldNames_NotEquals.Add(fieldName);
            FieldValues_NotEquals.Add(fieldValue);
        }

        private SPQuery BuildFilterQuery(SPWeb web, SPList list, SPField fieldLookupTo,
            object param)
        {

            SPQuery spQuery = CommonLookupField.GetFilterQueryStatic(web, list, fieldLookupTo, param);

            // The not-equal filters are skipped entirely when either list is missing or their
            // counts differ.
            if (null != _filteredFieldNames_NotEquals && null != _filteredFieldValues_NotEquals
                && _filteredFieldNames_NotEquals.Count== _filteredFieldValues_NotEquals.Count)
            {
                // The base query may be null, so a blank one is created to carry the not-equal
                // conditions.
                if (null == spQuery)
                {
                    spQuery = new SPQuery();
                }

                for (int index = 0; index < _filteredFieldNames_NotEquals.Count; index++)
                {
                    string fieldName = _filteredFieldNames_NotEquals[index];
                    string fieldValue = _filteredFieldValues_NotEquals[index];

                    SPField spField = Utility.GetFieldByInternalName(list.Fields, fieldName);

                    // Names not found among the list's fields are skipped without adding a
                    // condition.
                    if (null != spField)
                    {
                        string oprText = QueryBuilder.BuildQueryOperand(spField, fieldValue, QueryBuilder.ArithmeticOperator.Neq);

                        QueryBuilder.AppendQueryOperandToQuery(spQuery, oprText, QueryBuilder.ArithmeticOperator.And);
                    }
                }
            }

            return spQuery;
        }

        public static CommonLookupPickerData Deserialize(string data)
        {
            return (CommonLookupPickerData)Deserialize(data, typeof(CommonLookupPickerData));
        }


        /// <summary>
        /// Returns object so the caller casts it; XmlSerializer throws if the XML does not match
        /// the type.
        /// </summary>
        public static Object Deserialize(string data, Type type )
        {
            XmlSerializer xmlSerializer = new XmlSerializer(type);
            return xmlSerializer.Deserialize(new StringReader(data));
        }

        private CommonLookupField.FilterParam GetFilterParam()
        {
            // DocumentViewMode is stored as an int and only cast to LookupDocumentViewMode here,
            // so any int deserializes.
            return new CommonLookupField.FilterParam
            {
                ViewId = this.FilterViewId,
                DocumentViewMode = (LookupDocumentViewMode)this.DocumentViewMode,
                FolderId = this.FilterFolderId
            };
        }

        internal SPQuery GetFilterQuery()
        {
            SPQuery spQuery = CommonLookupField.OpenLookupWebWithParams<SPQuery>
            (
                this.WebId, this.ListId, this.FieldName, BuildFilterQuery,
                GetFilterParam()
            );

            // When OpenLookupWebWithParams returns null, callers still receive an empty query
            // object.
            if (null == spQuery)
            {
                spQuery = new SPQuery();
            }
            return spQuery;
        }

        public string Serialize()
        {
            return Serialize(this);
        }

        public static string Serialize(CommonLookupPickerData pickerData)
        {
            return Serialize(pickerData, typeof(CommonLookupPickerData));
        }

        public static string Serialize(object obj, Type type)
        {
            // Serializes into a memory stream, copies the whole buffer out from position 0 and
            // decodes the bytes as UTF-8 text.
            MemoryStream stream = new MemoryStream();

            XmlSerializer xmlSerializer = new XmlSerializer(type);
            xmlSerializer.Serialize(stream, obj);

            stream.Position = 0;
            byte[] data = new byte[stream.Length];
            stream.Read(data, 0, data.Length);
            stream.Close();

            return Encoding.UTF8.GetString(data);
        }


        #endregion

        #region Properties

        public int DocumentViewMode { get; set; }

        [DefaultValue("")]
        public string FieldName
        {
            get
            {
                return _fieldName;
            }
            set
            {
                _fieldName = value;
            }
        }

        /// <summary>
        /// Created on first access so callers can Add without a null check; there is no setter.
        /// </summary>
        public List<string> FieldNames_NotEquals
        {
            get
            {
                if(null==_filteredFieldNames_NotEquals)
                {
                    _filteredFieldNames_NotEquals = new List<string>();
                }
                return _filteredFieldNames_NotEquals;
            }
        }

        public List<string> FieldValues_NotEquals
        {
            get
            {
                if (null == _filteredFieldValues_NotEquals)
                {
                    _filteredFieldValues_NotEquals = new List<string>();
                }
                return _filteredFieldValues_NotEquals;
            }
        }

        public int FilterFolderId { get; set; }

        public string FilterViewId
        {
            get
            {
                return _viewId;
            }
            set
            {
                _viewId = value;
            }
        }

        public Guid ListId
        {
            get
            {
                if (!string.IsNullOrEmpty(_listId))
                {
                    return new Guid(_listId);
                }
                return Guid.Empty;
            }
            set
            {
                // Guid.Empty is stored as an empty string, and the getter turns that back into
                // Guid.Empty.
                _listId = !Guid.Empty.Equals(value) ? value.ToString("B") : "";
            }
        }

        /// <summary>
        /// Copied to SPQuery.RowLimit as uint, so a negative value wraps; for example, -1 becomes
        /// 4294967295.
        /// </summary>
        public int RowLimit
        {
            get
            {
                return _rowLimit;
            }
            set
            {
                _rowLimit = value;
            }
        }

        public List<string> ShowFields
        {
            get
            {
                if(null==_fields)
                {
                    _fields = new List<string>();
                }
                return _fields;
            }
            set
            {
                _fields = value;
            }
        }

        /// <summary>
        /// True whenever a filter view ID is set; it is derived, not stored.
        /// </summary>
        public bool UseFilterByView
        {
            get
            {
                return !string.IsNullOrEmpty(_viewId);
            }
        }

        public Guid WebId
        {
            get
            {
                if (!string.IsNullOrEmpty(_webId))
                {
                    return new Guid(_webId);
                }
                return Guid.Empty;
            }
            set
            {
                _webId = !Guid.Empty.Equals(value) ? value.ToString("B") : "";
            }
        }

        #endregion

    }
}
