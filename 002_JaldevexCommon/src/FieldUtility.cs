/*
 * Helpers for SharePoint fields. They recognise title-like field names and manage a "related"
 * field tied to an owner field. The tie is made either by the owner's built-in RelatedField
 * property or by a custom attribute on the owned field that stores the owner's internal name.
 * Other helpers find the field collection that applies to a field or request, split a value that
 * starts with a hidden span into data and HTML, and sort fields by the web's locale. The Add
 * methods look up an existing related field first and create one only when none is found.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Web;
using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Administration;

namespace Jaldevex.Common
{
    public static class FieldUtility
    {
        public const string FIELDNAME_Title             = "Title";
        public const string FIELDNAME_Name              = "Name";
        public const string FIELDNAME_ID                = "ID";
        public const string FIELDNAME_ContentTypeId     = "ContentTypeId";
        public const string FIELDNAME_ContentTypeName   = "ContentType";
        public const string FIELDNAME_CreatedAt         = "Created";
        public const string FIELDNAME_Author            = "Author";
        public const string FIELDNAME_ModifiedAt        = "Modified";
        public const string FIELDNAME_Editor            = "Editor";
        public const string FIELDNAME_LinkTitle         = "LinkTitle";
        public const string FIELDNAME_LinkTitleNoMenu   = "LinkTitleNoMenu";
        public const string FIELDNAME_Attachments       = "Attachments";
        public const string FIELDNAME_LinkFilename      = "LinkFilename";

        public static readonly Guid FieldID_contentType         = new Guid("{C042A256-787D-4a6f-8A8A-CF6AB767F12D}");

        /// <summary>
        /// Is the field name Title
        /// </summary>
        /// <param name="fieldName">Title or LinkTitle</param>
        /// <returns>
        /// True - If field name is Title, LinkTitle or LinkTitleNoMenu
        /// False - If the field name is anything else
        /// </returns>
        public static bool IsTitleField(string fieldName)
        {
            // The comparison ignores case and uses the invariant culture, so "LINKTITLE" returns
            // true. A null fieldName throws before any comparison.
            if (fieldName.Equals(FIELDNAME_Title, StringComparison.InvariantCultureIgnoreCase) ||
                fieldName.Equals(FIELDNAME_LinkTitle, StringComparison.InvariantCultureIgnoreCase) ||
                fieldName.Equals(FIELDNAME_LinkTitleNoMenu, StringComparison.InvariantCultureIgnoreCase))
                return true;
            else
                return false;
        }

        /// <summary>
        /// Adds a field to a specified list
        /// </summary>
        public static bool AddCustomRelatedField(SPField        fieldOwner,
                                                    SPList      list,
                                                    string      attributeOwnerFieldName,
                                                    SPFieldType fieldType,
                                                    string      fieldNameSuffix,
                                                    FieldHandler fnAddRelatedFieldAttributes)
        {
            bool createdNewField = false;

            if (list != null)
            {
                // An owner whose internal name is already stored in this attribute on any field of
                // the list gets no new field. The method then returns false without changing
                // anything.
                if (GetCustomRelatedField(fieldOwner, list, attributeOwnerFieldName) == null)
                {
                    // The new field's display name is the owner's title plus the suffix; for
                    // example, "Budget" and "Calc" give "BudgetCalc". Fields.Add returns the
                    // internal name, which can differ from that display name, so the field is read
                    // back by that returned name.
                    string sFieldInternalName = list.Fields.Add(fieldOwner.Title + fieldNameSuffix, fieldType, false);
                    SPField fieldOwned = Utility.GetFieldByInternalName(list.Fields, sFieldInternalName);

                    // The back-reference must be set before Update, because GetCustomRelatedField
                    // finds the field by this value. The callback then adds any further
                    // attributes, and the single Update saves all of them.
                    CommonFieldHelper.SetFieldAttributeValue(fieldOwned, attributeOwnerFieldName, fieldOwner.InternalName);
                    if (fnAddRelatedFieldAttributes != null)
                        fnAddRelatedFieldAttributes(fieldOwned);
                    fieldOwned.Update();
                    createdNewField = true;
                }
            }

            return createdNewField;
        }

        public static SPField AddRelatedField(SPField owner, string titleSuffix, SPFieldType fieldType)
        {
            // Unlike the custom variant, this link is kept in the owner's built-in RelatedField
            // property.
            SPField related = GetRelatedField(owner);
            if (related == null)
            {
                SPList list = owner.ParentList;
                string relatedInternalName = list.Fields.Add(owner.Title + titleSuffix, fieldType, false);
                related = Utility.GetFieldByInternalName(list.Fields, relatedInternalName);
                // The owner itself is not updated here, so saving the new RelatedField value is
                // left to the caller.
                owner.RelatedField = related.InternalName;
            }
            return related;
        }

        public static void DeleteCustomRelatedField(SPField fieldOwner,
                                                       SPList list,
                                                       string attributeOwnerFieldName)
        {
            SPField field = GetCustomRelatedField(fieldOwner, list, attributeOwnerFieldName);
            if (field != null)
            {
                if (field.Hidden)
                {
                    // It MUST be displayed as we cannot delete a hidden Calculated column
                    field.Hidden = false;
                    // We have no other option but to invalidate the formula and we are in luck
                    // A totally insalid formula = 1 will be allowed to NOT break other stuff
                    // Invalid formulas ARE normally displayed as errors
                    if (field is SPFieldCalculated)
                        ((SPFieldCalculated)field).Formula = "=1"; 
                    // The unhidden state and the replacement formula are saved before Delete is
                    // attempted.
                    field.Update();
                }
                // The field is deleted whether or not it was hidden.
                field.Delete();
            }
        }

        public static void DeleteRelatedField(SPField owner)
        {
            // The steps match DeleteCustomRelatedField, but the field is found through the
            // RelatedField link, and a calculated formula is left as it is.
            SPField related = GetRelatedField(owner);
            if (related != null)
            {
                if (related.Hidden)
                {
                    related.Hidden = false;
                    related.Update();
                }
                related.Delete();
            }
        }

        public static SPField    GetCustomRelatedField(SPField fieldOwner,
                                                       SPFieldCollection fields,
                                                       string attributeOwnerFieldName)
        {
            // This is a linear scan that returns the first field whose attribute equals the
            // owner's internal name, compared by case. Fields where the attribute is missing or
            // empty are skipped.
            for (int i = 0; i < fields.Count; i++)
            {
                SPField owned = fields[i];

                string value = CommonFieldHelper.GetFieldAttributeValue(owned, attributeOwnerFieldName);

                if (!string.IsNullOrEmpty(value) && value.Equals(fieldOwner.InternalName))
                    return owned;
            }

            return null;
        }

        public static SPField GetCustomRelatedField(SPField   fieldOwner, 
                                                    SPList    list,
                                                    string attributeOwnerFieldName)
        {
            // A null list gives null, so the Add and Delete methods built on this overload do
            // nothing for a null list.
            SPField owned = null;

            if (list != null)
            {
                owned = GetCustomRelatedField(
                    fieldOwner, list.Fields, attributeOwnerFieldName);
            }

            return owned;
        }

        public static SPFieldCollection GetFieldCollection(SPField field, HttpRequest request)
        {
            // This overload never falls back to the web's site columns.
            return GetFieldCollection(field, request, false);
        }

        /// <summary>
        /// Order of preference: the owner's list, then the page's current list, then the content
        /// type named in the request, then the web's available columns if site columns are allowed.
        /// Returns null when there is no list and no request.
        /// </summary>
        public static SPFieldCollection GetFieldCollection(SPField field, HttpRequest request, bool bAllowSiteColumns)
        {
            SPFieldCollection collection = null;

            // A field with its own parent list always uses that list's fields, and the request is
            // then ignored. The bAllowSiteColumns flag is looked at only when there is a request
            // but no content type.
            if (field == null || field.ParentList == null)
            {
                SPList currentList = SPContext.Current.List;
                if (currentList != null)
                {
                    collection = currentList.Fields;
                }
                else
                {
                    if (request != null)
                    {
                        SPContentType contentType = Utility.GetCurrentContentType(request);
                        if (contentType != null)
                        {
                            collection = contentType.Fields;
                        }
                        else if (bAllowSiteColumns)
                        {
                            // Passing null makes GetWebSiteColumns use the current context web.
                            collection = GetWebSiteColumns(null);
                        }
                    }
                }
            }
            else
            {
                collection = field.ParentList.Fields;
            }

            return collection;
        }

        public static string GetFieldDisplayNameForUser(SPField field)
        {
            string fieldDN = field.Title;
            if (!string.IsNullOrEmpty(field.AuthoringInfo))
            {
                // For example, the title "Cost" with the authoring info "(USD)" gives "Cost
                // (USD)".
                fieldDN = fieldDN + " " + field.AuthoringInfo;
            }
            return fieldDN;
        }

        public static string GetFieldInternalName(BaseFieldControl fieldControl)
        {
            // The result is "" rather than null when the control or its field is missing.
            string fieldInternalName = "";
            if (fieldControl != null)
            {
                SPField field = fieldControl.Field;
                if (field != null)
                {
                    fieldInternalName = field.InternalName;
                }
            }
            return fieldInternalName;
        }

        /// <summary>
        /// This is the inverse of GetRelatedField: it scans the child's list for the first field
        /// whose RelatedField equals the child's internal name, compared by case.
        /// </summary>
        public static SPField GetParentField(SPField fieldChild)
        {
            SPFieldCollection fieldCollection;

            if (fieldChild != null && fieldChild.ParentList != null)
            {
                fieldCollection = fieldChild.ParentList.Fields;

                try
                {
                    foreach (SPField field in fieldCollection)
                    {
                        if(field != null && fieldChild.InternalName.Equals(field.RelatedField))
                        {
                            return field;
                        }
                    }
                }
                catch
                {
                    // Do Nothing
                }
            }

            return null;
        }

        public static SPField GetRelatedField(SPField field)
        {
            SPField related = null;
            SPList parentList = field.ParentList;
            // The result is null when the field names no related field or has no parent list.
            if (!string.IsNullOrEmpty(field.RelatedField) && parentList != null)
            {
                related = Utility.GetFieldByInternalName(parentList.Fields, field.RelatedField);
            }
            return related;
        }

        public static string GetValueFromCAMLHTML(object value, string key)
        {
            string result;
            // Only the data part is kept, and it is "" when the markup does not match.
            GetValueFromCAMLHTML(value, key, out result);
            return result;
        }

        public static bool GetValueFromCAMLHTML(object value, string key, out string result)
        {
            string tempData;
            string tempHTML;
            bool dataFound = GetValueFromCAMLHTML(value, key, out tempData, out tempHTML);
            result = tempData;
            return dataFound;
        }

        /// <summary>
        /// Parses markup of the form "&lt;span style='display:none'&gt;KEY=DATA&lt;/span&gt;HTML".
        /// With key "ID" and markup "&lt;span
        /// style='display:none'&gt;ID=42&lt;/span&gt;&lt;b&gt;x&lt;/b&gt;", the prefix is 30
        /// characters long and the first "&lt;/span&gt;" is at 32. That gives camlData "42"
        /// (Substring(30, 2)) and camlHtml "&lt;b&gt;x&lt;/b&gt;" (from index 39).
        /// </summary>
        public static bool GetValueFromCAMLHTML(object value,
                                                string key,
                                                out string camlData,
                                                out string camlHtml)
        {
            camlData = "";
            camlHtml = "";

            // Get the value
            string markup = value as string;
            if (string.IsNullOrEmpty(markup))
            {
                return false;
            }

            // Find the caml
            string start = String.Format("<span style='display:none'>{0}=", key);
            string end = "</span>";
            // The prefix must come at the very start, with exactly this quoting and spacing.
            if (!markup.StartsWith(start))
            {
                return false;
            }

            // Extract the caml
            int nEndIndex = markup.IndexOf(end);
            if (start.Length <= nEndIndex)
            {
                camlData = markup.Substring(start.Length, nEndIndex - start.Length);
                // The HTML part is taken only when something follows the closing tag; otherwise it
                // stays "".
                if (nEndIndex + end.Length < markup.Length)
                {
                    camlHtml = markup.Substring(nEndIndex + end.Length);
                }
            }

            return true;
        }

        public static SPFieldCollection GetWebSiteColumns(SPWeb web)
        {
            if (web == null)
            {
                web = SPContext.Current.Web;
            }

            // AvailableFields is used rather than Fields, so the site columns available to the web
            // are returned, not just the web's own.
            return web != null ? web.AvailableFields : null;
        }

        public static bool HasPercentageFormat(SPField field)
        {
            // Only Number and Calculated fields can report a percentage format. Any other type, or
            // null, gives false.
            bool showAsPercentage = false;
            
            // Number
            if (field is SPFieldNumber)
                return ((SPFieldNumber)field).ShowAsPercentage;
            // Calculated
            else if (field is SPFieldCalculated)
                showAsPercentage = ((SPFieldCalculated)field).ShowAsPercentage;
            return showAsPercentage;
        }

        public static ArrayList  SortFields(SPFieldCollection fields, HttpContext context)
        {            
            // The context web belongs to the request and is not disposed here.
            SPWeb web = SPControl.GetContextWeb(context);
            // The fields are sorted using the request web's locale, and the result is returned as
            // a new ArrayList.
            return UnsecuredLayoutsPageBase.SortFields(fields, web.Locale);
        }

        /// <summary>
        /// AddCustomRelatedField calls this callback on a newly created field, so that extra
        /// attributes are set before its single Update.
        /// </summary>
        public delegate void FieldHandler(SPField field);
    }
}
