/*
 * Switches an existing SharePoint list column between two field types by rewriting the Type
 * attribute in its schema and saving it, then redirects the browser to a follow-up page.
 * Subclasses supply both target type names and every UI string. The Convert_* properties pick the
 * ConvertTo_* text when a column is present and the ConvertFrom_* text otherwise. Conversion runs
 * ConvertFieldTo first and the redirect hook second, so the field is saved before the page
 * changes.
 */
using System;
using System.Collections.Generic;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using System.Web;

namespace Jaldevex.Common
{
    /// <summary>
    /// Converts an existing list column between the custom type and the Jaldevex type by rewriting
    /// its Type attribute; Field is null for a new column.
    /// </summary>
    public abstract class ConvertFieldHelper
    {
        private SPField _field;
        private SPList _list;

        /// <summary>
        /// Type name the column takes when converted to the Jaldevex column; it is also used to
        /// tell whether the column already has that type.
        /// </summary>
        protected abstract string GetNewFieldJaldevexType(SPField field);

        protected abstract string GetNewFieldCustomType(SPField field);

        protected internal abstract string Convert_ListColumns_SelectColumn{get;}

        protected abstract string ConvertFrom_ButtonText{get;}

        protected abstract string ConvertFrom_ConfirmMessage{get;}

        protected abstract string ConvertFrom_FormControlTitle{get;}

        protected abstract string ConvertFrom_FormSectionDescription{get;}

        protected abstract string ConvertFrom_FormSectionTitle{get;}

        protected abstract string ConvertTo_ButtonText{get;}

        protected abstract string ConvertTo_ConfirmMessage{get;}

        protected abstract string ConvertTo_FormControlTitle{get;}

        protected abstract string ConvertTo_FormSectionDescription{get;}

        protected abstract string ConvertTo_FormSectionTitle { get; }

        /// <summary>
        /// IsNewField is derived from field alone, while the redirect hooks read list, so a
        /// conversion needs a list.
        /// </summary>
        public ConvertFieldHelper(SPField field, SPList list)
        {
            _field = field;
            _list = list;
        }

        protected virtual void AfterFieldConvertedToJaldevexColumn(SPField field)
        {
            // After conversion to the Jaldevex type, the browser goes to the field edit page for
            // this list and column, under the list's parent web URL.
            SPUtility.Redirect(string.Format("{0}/_layouts/FldEditEx.aspx?List={1}&Field={2}", 
                this.List.ParentWeb.Url, SPHttpUtility.HtmlEncode(this.List.ID), field.InternalName), SPRedirectFlags.Default, HttpContext.Current);
        }

        protected virtual void AfterFieldConvertedToCustomColumn(SPField field)
        {
            // Converting to the custom type lands on the list settings page rather than the field
            // page.
            SPUtility.Redirect(string.Format("{0}/_layouts/listedit.aspx?List={1}",
                this.List.ParentWeb.Url, SPHttpUtility.HtmlEncode(this.List.ID)), SPRedirectFlags.Default, HttpContext.Current);
        }

        protected internal virtual bool CanFieldBeConvertedToJaldevexColumn(SPField field)
        {
            // Hidden and read-only columns are excluded, as is a column already of the Jaldevex
            // type, compared ignoring case. For example, a column whose TypeAsString is "Text"
            // qualifies whenever the Jaldevex type name is different.
            return (!field.Hidden && !field.ReadOnlyField &&
                !field.TypeAsString.Equals(GetNewFieldJaldevexType(field), StringComparison.InvariantCultureIgnoreCase));
        }

        protected virtual SPField ConvertFieldTo(SPField field, string newType)
        {
            CommonFieldHelper fieldHelper = new CommonFieldHelper(field);

            fieldHelper.SetFieldAttributeValue("Type",  newType);

            // Update is what persists the schema change to the list; the same field instance is
            // returned.
            field.Update();

            return field;
        }

        protected internal virtual void ConvertToJaldevexColumn(SPField field)
        {
            // Order matters here: the field is saved before the redirect hook navigates away.
            ConvertFieldTo(field, GetNewFieldJaldevexType(field));
            AfterFieldConvertedToJaldevexColumn(field);
        }

        protected internal virtual void ConvertToCustomColumn(SPField field)
        {
            ConvertFieldTo(field, GetNewFieldCustomType(field));
            AfterFieldConvertedToCustomColumn(field);
        }

        internal string Convert_ButtonText
        {
            get
            {
                if (!IsNewField)
                {
                    return ConvertTo_ButtonText;
                }
                else
                {
                    return ConvertFrom_ButtonText;
                }
            }
        }

        internal string Convert_ConfirmMessage
        {
            get
            {
                if (!IsNewField)
                {
                    return ConvertTo_ConfirmMessage;
                }
                else
                {
                    return ConvertFrom_ConfirmMessage;
                }
            }
        }

        internal string Convert_FormControlTitle
        {
            get
            {
                if (!IsNewField)
                {
                    return ConvertTo_FormControlTitle;
                }
                else
                {
                    return ConvertFrom_FormControlTitle;
                }
            }
        }

        internal string Convert_FormSectionDescription
        {
            get
            {
                if (!IsNewField)
                {
                    return ConvertTo_FormSectionDescription;
                }
                else
                {
                    return ConvertFrom_FormSectionDescription;
                }
            }
        }

        internal string Convert_FormSectionTitle
        {
            get
            {
                if (!IsNewField)
                {
                    return ConvertTo_FormSectionTitle;
                }
                else
                {
                    return ConvertFrom_FormSectionTitle;
                }
            }
        }

        public SPField Field
        {
            get
            {
                return _field;
            }
        }

        /// <summary>
        /// A null Field is what selects every ConvertFrom_* text.
        /// </summary>
        public bool IsNewField
        {
            get
            {
                return (null==this.Field);
            }
        }

        public SPList List
        {
            get
            {
                return _list;
            }
        }
    }
}
