/*
 * Helpers for ASP.NET controls on SharePoint pages. They fill list controls with sorted items or
 * list fields and choose the selected value, convert between people picker entities and account
 * strings, search a control tree up or down for a control type, render a control to HTML, and read
 * or write typed view state values. The field loader feeds the item loader, which sorts, appends
 * and then calls the selection setter, so a non-empty fill always ends with a selection chosen by
 * value.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;

namespace Jaldevex.Common
{
    public static class ControlUtility
    {
        #region Types Definition

        /// <summary>
        /// Returns true for each field that should appear in a field drop-down; AddFieldsToDropDown
        /// calls it once for each field it visits.
        /// </summary>
        public delegate bool CanFieldToBeShownForUserHanler(SPField field);

        #endregion Types Definition

        #region Functions

        public static void AddFieldsToDropDown(ListControl ddlList, SPFieldCollection fields, string value, CanFieldToBeShownForUserHanler handler)
        {
            AddFieldsToDropDown(ddlList, fields, value, false, handler);
        }

        public static void AddFieldsToDropDown(ListControl ddlList, SPFieldCollection fields, string value, bool addEmptyOption, CanFieldToBeShownForUserHanler handler)
        {
            // Existing items are removed first, so a refill never duplicates entries. The optional
            // empty option goes in before the fields and stays first, because only the field items
            // are sorted.
            ddlList.Items.Clear();

            if (addEmptyOption)
            {
                ddlList.Items.Add(new ListItem(SPResource.GetString("LookupFieldNoneOption"), ""));
            }

            List<ListItem> items = new List<ListItem>();

            // Each visited field that the handler accepts becomes an item whose text is the
            // display name from FieldUtility and whose value is the internal name.
            Utility.GoToAllFields(fields,
                delegate(SPField field)
                {
                    if (handler(field))
                    {
                        ListItem item = new ListItem() {
                            Text = FieldUtility.GetFieldDisplayNameForUser(field),
                            Value = field.InternalName
                        };
                        items.Add(item);
                    }
                }
                );

            AddItemToDropDown(ddlList, items, value);
        }

        public static void AddItemToDropDown(ListControl ddlList, List<ListItem> items, string value)
        {
            AddItemToDropDown(ddlList, items, value, true);
        }

        public static void AddItemToDropDown(ListControl ddlList, List<ListItem> items, string value, bool sort)
        {
            // With no items, nothing is added and the selection is left alone, so an empty option
            // added earlier keeps its default state.
            if (items.Count > 0)
            {
                if (sort)
                {
                    // Sorting is by display text with string.CompareTo, which compares using the
                    // current culture.
                    items.Sort((ListItem item1, ListItem item2) => item1.Text.CompareTo(item2.Text));
                }

                ddlList.Items.AddRange(items.ToArray());
                SetDropDownSelectedValue(ddlList, value);
            }
        }

        public static void BuildAccountsFromPeoplePicker(PeopleEditor peoplePicker, List<string> listAccounts)
        {
            // The caller's list is cleared and refilled with the trimmed key of each resolved
            // entity.
            ArrayList accounts = peoplePicker.ResolvedEntities;
            listAccounts.Clear();

            foreach (PickerEntity entity in accounts)
            {
                listAccounts.Add(entity.Key.Trim());
            }
        }

        /// <summary>
        /// A null list gives an empty ArrayList; each account becomes a picker entity whose key is
        /// the trimmed account.
        /// </summary>
        public static ArrayList BuildPeoplePickerEntries(List<string> accounts)
        {
            ArrayList entities = new ArrayList();

            if (null != accounts)
            {
                PickerEntity entity;

                foreach (string account in accounts)
                {
                    entity = new PickerEntity();
                    entity.Key = account.Trim();
                    entities.Add(entity);
                }
            }

            return entities;
        }

        /// <summary>
        /// Null input returns null and an empty list returns an empty list. Each copy keeps only
        /// Text and Value, so flags such as Selected or Enabled are not carried over.
        /// </summary>
        public static List<ListItem> CloneListItems(List<ListItem> items)
        {
            List<ListItem> result = null;

            if (null != items)
            {
                result = new List<ListItem>();

                if (0 < items.Count)
                {
                    foreach (ListItem item in items)
                    {
                        result.Add(new ListItem(item.Text, item.Value));
                    }
                }
            }

            return result;
        }

        public static T GetChildControlByType<T>(Control ctrlParent) where T: Control
        {
            return GetChildControlByTypeRecursive<T>(ctrlParent);
        }

        /// <summary>
        /// Depth-first search that skips ctrlParent itself. Each child is tested, and a child that
        /// is not a T is searched fully before the next sibling, so the first match in tree order
        /// wins; the result is null when nothing matches.
        /// </summary>
        private static T GetChildControlByTypeRecursive<T>(Control ctrlParent) where T : Control
        {
            T result = default(T);

            Control ctrl;
            for (int i = 0; i < ctrlParent.Controls.Count; i++)
            {
                ctrl = ctrlParent.Controls[i];

                if (ctrl is T)
                {
                    result = (T)ctrl;
                }
                else
                {
                    result = GetChildControlByTypeRecursive<T>(ctrl);
                }

                if (null != result)
                {
                    return result;
                }
            }

            return result;
        }

        public static List<T> GetChildControlsByType<T>(Control ctrlParent) where T : Control
        {
            List<T> result = new List<T>();
            GetChildControlsByTypeRecursive<T>(ctrlParent, result);
            return result;
        }

        public static List<T> GetChildControlsByType<T>(Control ctrlParent, params System.Type[] excludeTypes) where T : Control
        {
            List<T> result = new List<T>();
            GetChildControlsByTypeRecursive<T>(ctrlParent, result, excludeTypes);
            return result;
        }

        /// <summary>
        /// Unlike the single search, the starting control is also collected when it is a T. A
        /// control whose type equals or derives from one of excludeTypes is still collected, but
        /// its children are not searched.
        /// </summary>
        private static void GetChildControlsByTypeRecursive<T>(Control ctrlParent, List<T> result, params System.Type[] excludeTypes) where T : Control
        {
            if (ctrlParent is T)
            {
                result.Add((T)ctrlParent);
            }

            bool toProcess = true;
            if (null != excludeTypes)
            {
                System.Type ctrlParentType = ctrlParent.GetType();
                foreach (System.Type type in excludeTypes)
                {
                    if ((ctrlParentType == type) || ctrlParentType.IsSubclassOf(type))
                    {
                        toProcess = false;
                        break;
                    }
                }
            }

            if (toProcess)
            {
                for (int i = 0; i < ctrlParent.Controls.Count; i++)
                {
                    Control ctrl = ctrlParent.Controls[i];
                    GetChildControlsByTypeRecursive<T>(ctrl, result, excludeTypes);
                }
            }
        }

        public static string GetControlHTML(Control ctrl)
        {
            StringWriter sw = new StringWriter();
            HtmlTextWriter tw = new HtmlTextWriter(sw);
            ctrl.RenderControl(tw);
            tw.Close();

            return sw.GetStringBuilder().ToString();
        }

        public static T GetParentControlByType<T>(Control child) where T : Control
        {
            return GetParentControlByTypeRecursive<T>(child);
        }

        /// <summary>
        /// The search starts at the control's parent, so the control itself is never returned. At
        /// the top of the tree Parent is null, the next call receives null and returns null.
        /// </summary>
        private static T GetParentControlByTypeRecursive<T>(Control ctrl) where T : Control
        {
            if (null == ctrl)
            {
                return null;
            }

            Control parent = ctrl.Parent;
            if (parent is T)
            {
                return (T)parent;
            }

            return GetParentControlByTypeRecursive<T>(parent);
        }

        public static T GetViewStateValue<T>(StateBag viewstate, string key, T valueDefault)
        {
            object value = viewstate[key];
            // A missing key yields the given default; a stored value is cast to T.
            return ((null == value) ? valueDefault : (T)value);
        }

        /// <summary>
        /// Selects the item whose value matches. An empty value, or one that is not found, selects
        /// the first item, or sets index -1 when the list has no items. A CheckBoxList keeps its
        /// selection as it is.
        /// </summary>
        public static void SetDropDownSelectedValue(ListControl ddlList, string value)
        {
            ListItem listItem = null;
            if (!string.IsNullOrEmpty(value))
            {
                listItem = ddlList.Items.FindByValue(value);
            }

            if (!(ddlList is CheckBoxList))
            {
                if (null == listItem)
                {
                    ddlList.SelectedIndex = (0 < ddlList.Items.Count) ? 0 : -1;
                }
                else
                {
                    ddlList.SelectedIndex = ddlList.Items.IndexOf(listItem);
                }
            }
        }

        public static void SetViewStateValue<T>(StateBag viewstate, string key, T value, T valueDefault)
        {
            // A null value, or one equal to the default, is removed rather than stored, so view
            // state holds only non-default values and GetViewStateValue returns the default for
            // the missing key.
            if ((null != value) && !value.Equals(valueDefault))
            {
                viewstate[key] = value;
            }
            else
            {
                viewstate.Remove(key);
            }
        }
        #endregion Functions
    }
}
