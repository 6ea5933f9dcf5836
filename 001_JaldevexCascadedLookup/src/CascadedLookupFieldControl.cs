/*
 * Edit and New form control for a cascaded lookup field: it renders a single drop-down list of
 * lookup items inside an UpdatePanel so that picking a value posts back asynchronously. The list
 * is bound from the field's DataView at most once per request through EnsureUpdateDataSource,
 * after the parent's filter value has been refreshed. CascadedLookupUpdateContent is the postback
 * target that walks the parent and child controls and asks each to rebind. The selected item ID is
 * exposed through Value, which can defer to a single child control's selection on a synchronous
 * postback. ScriptControl emits the client-side descriptor during PreRender.
 */
using System;
using System.Linq;
using System.Text;
using Microsoft.SharePoint.WebControls;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using System.Collections;
using System.Collections.Generic;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Administration;
using System.Data;
using Jaldevex.Common;

namespace Jaldevex.CascadedLookup
{
    public class CascadedLookupFieldControl : BaseFieldControl, ICascadedLookup, ICascadedLookupItemsAdding
    {
        /// <summary>
        /// Wraps rendering, loading and the link to the lookup list's new-item form; it is created
        /// in the constructor so that OnLoad and Render can always use it.
        /// </summary>
        AddNewButtonImpl _addNewButtonImpl;
        /// <summary>
        /// Set only at the very end of the Edit/New branch of CreateChildControls, so GetLookupID
        /// returns 0 when the drop-down was never built.
        /// </summary>
        bool _childControlsCreated;
        /// <summary>
        /// Per-request guard used by EnsureUpdateDataSource; it is never reset, so only a forced
        /// call rebinds a second time.
        /// </summary>
        bool _dataSourceUpdated;
        /// <summary>
        /// Remains null in Display mode or when a cached field value is used, which is why the
        /// refresh members check it before forwarding.
        /// </summary>
        CascadedLookupUpdateContent _panelContent;
        DropDownList m_dropList;

        public CascadedLookupFieldControl()
            : base()
        {
            _addNewButtonImpl = new AddNewButtonImpl(this);
        }

        #region ICascadedLookup 成员

        void ICascadedLookup.RefreshChildCascadedLookups(bool includeSibling)
        {
            // A parent's refresh may reach this control before its child controls exist, so they
            // are built first; without a panel there is nothing to refresh.
            EnsureChildControls();
            if (null != _panelContent)
            {
                _panelContent.RefreshChildCascadedLookups(includeSibling);
            }
        }

        void ICascadedLookup.RefreshParentCascadedLookup(bool handler)
        {
            EnsureChildControls();
            if (null != _panelContent)
            {
                _panelContent.RefreshParentCascadedLookup(handler);
            }
        }

        #endregion

        #region ICascadedLookupItemsAdding 成员

        void ICascadedLookupItemsAdding.OnItemAdded(SPListItem item)
        {
            // Selects the newly added item only if the bound list holds its ID; otherwise the
            // current selection stays as it is.
            EnsureUpdateDataSource(false);
            string lookupid = ConvertUtility.ConvertIntegerToString(item.ID);
            ListItem lookupItem = m_dropList.Items.FindByValue(lookupid);
            if (null != lookupItem)
            {
                m_dropList.SelectedIndex = m_dropList.Items.IndexOf(lookupItem);
            }
        }

        #endregion

        void BaseRender(HtmlTextWriter writer)
        {
            // Passes base.Render as a callback, so the add-new button wraps the standard field
            // rendering instead of replacing it.
            _addNewButtonImpl.Render(writer, base.Render);
        }

        protected override void Render(HtmlTextWriter writer)
        {
            BaseRender(writer);
        }

        protected override void CreateChildControls()
        {
            base.CreateChildControls();

            TryCatch.Run(delegate
            {
                // Replaces the default child controls only when the value is editable; in Display
                // mode the base controls are kept.
                if ((ControlMode == SPControlMode.Edit || ControlMode == SPControlMode.New) &&
                    !IsFieldValueCached)
                {
                    Controls.Clear();

                    if (!DesignMode )
                    {
                        CascadedLookupHelper.EnsureScriptManager(this);
                    }

                    // The control tree becomes UpdatePanel, then the content div, then the
                    // drop-down. For a control with ID "Field1" the panel gets the ID
                    // "Field1_Update".
                    UpdatePanel updatePanel = new UpdatePanel();
                    updatePanel.ID = ID + "_Update";
                    Controls.Add(updatePanel);

                    _panelContent = new CascadedLookupUpdateContent(this, updatePanel);
                    _panelContent.ID = "_Content";
                    updatePanel.ContentTemplateContainer.Controls.Add(_panelContent);

                    m_dropList = new DropDownList();
                    m_dropList.ID = "Lookup";
                    m_dropList.TabIndex = (short)TabIndex;
                    // These names must match the columns of the DataView returned by the field's
                    // DataSource.
                    m_dropList.DataValueField = "ValueField";
                    m_dropList.DataTextField = "TextField";
                    m_dropList.ToolTip = SPHttpUtility.NoEncode(Field.Title);
                    // Changing the selection posts back from inside the UpdatePanel, which lets
                    // dependent controls rebind without reloading the whole page.
                    m_dropList.AutoPostBack = true;
                    _panelContent.Controls.Add(m_dropList);

                    _addNewButtonImpl.CreateChildControls();

                    // Set last, so an exception earlier in this block leaves the control reporting
                    // no lookup ID.
                    _childControlsCreated = true;
                }
            });
        }

        /// <summary>
        /// Rebinds at most once per request unless force is set; Value, OnItemAdded, OnPreRender and
        /// the refresh chain all call this.
        /// </summary>
        public void EnsureUpdateDataSource(bool force)
        {
            if (!_dataSourceUpdated || force)
            {
                UpdateDataSource();
                _dataSourceUpdated = true;
            }
        }

        public override void Focus()
        {
            TryCatch.Run(delegate
            {
                if (!InDesign)
                {
                    this.EnsureChildControls();
                    m_dropList.Focus();
                }
            });
        }

        /// <summary>
        /// Returns the selected ID of the only child cascaded control when both fields are
        /// single-valued and look up the same list. For example, a child showing item 7 makes this
        /// control's value 7 as well. If there are zero or several children, or the lists differ,
        /// the result is 0. The child's GetLookupID can in turn defer to its own child.
        /// </summary>
        int GetChildCascadedControlValue()
        {
            int value = 0;

            List<BaseFieldControl> childCascadedControls = CascadedLookupHelper.GetChildCascadedControls(this);
            if (1 == childCascadedControls.Count)
            {
                BaseFieldControl childControl = childCascadedControls[0];
                CascadedLookupField childCascadedField = childControl.Field as CascadedLookupField;
                CascadedLookupField currentCascadedField = (CascadedLookupField)Field;

                if (null != childCascadedField &&
                    !currentCascadedField.AllowMultipleValues &&
                    !childCascadedField.AllowMultipleValues &&
                    currentCascadedField.LookupList.Equals(childCascadedField.LookupList))
                {
                    CascadedLookupFieldControl childCascadedControl = childControl as CascadedLookupFieldControl;
                    if (null != childCascadedControl)
                    {
                        value = childCascadedControl.GetLookupID();
                    }
                }
            }

            return value;
        }

        private int GetLookupID()
        {
            int lookupID = 0;

            if (_childControlsCreated)
            {
                int childValue = 0;
                // Only a full synchronous postback takes the child's value; during an async
                // postback the drop-down's own selection is used. This relies on a ScriptManager
                // being present on the page.
                if (Page.IsPostBack && !ScriptManager.GetCurrent(Page).IsInAsyncPostBack) //同步回发
                {
                    childValue = GetChildCascadedControlValue();
                }

                if (0 < childValue)
                {
                    return childValue;
                }
                else
                {
                    string postValue = m_dropList.SelectedValue;
                    if (!string.IsNullOrEmpty(postValue))
                    {
                        int value = 0;
                        // A SelectedValue of "12" yields 12; "0", a negative number or non-numeric
                        // text all yield 0, which Value reports as null.
                        if (int.TryParse(postValue, out value) && 0 < value)
                        {
                            lookupID = value;
                        }
                    }
                }
            }

            return lookupID;
        }

        protected override void OnInit(EventArgs e)
        {
            // Set before base.OnInit so the field value is never served from cache; this is what
            // keeps CreateChildControls on its editable branch.
            CanCacheRenderedFieldValue = false;
            base.OnInit(e);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            _addNewButtonImpl.OnLoad();
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);

            TryCatch.Run(delegate
            {
                if (ControlMode == SPControlMode.Edit || ControlMode == SPControlMode.New)
                {
                    // Binding happens before the posted value is read, because a rebind can
                    // replace the items and reset the selection.
                    EnsureUpdateDataSource(false);

                    // After a normal postback the browser's selection is reapplied from the raw
                    // form data. This step is skipped when the add-new button raised the event, so
                    // OnItemAdded's selection of the new item is kept.
                    if (Page.IsPostBack && 
                        !_addNewButtonImpl.IsEventTarget())
                    {
                        string newValue = Page.Request.Form[m_dropList.UniqueID];
                        if (!string.IsNullOrEmpty(newValue))
                        {
                            ControlUtility.SetDropDownSelectedValue(m_dropList, newValue);
                        }
                    }

                    ScriptControl.BuildScripts(this, _panelContent);
                    new EditLinkImpl(this, m_dropList, null).OnPreRender();
                }
            });
        }

        /// <summary>
        /// Leaves one enabled entry per display text. The first entry with a given text wins,
        /// unless a later duplicate holds selValue, in which case that duplicate takes its place.
        /// For items A(1), B(2), A(3) with selValue "3", A(1) is disabled, and B(2) and A(3) stay
        /// enabled. Texts are compared case-sensitively as Hashtable keys.
        /// </summary>
        private void RemoveDuplicatedItems(string selValue)
        {
            Hashtable itemCheck = new Hashtable();
            ListItemCollection items = m_dropList.Items;
            for (int i = 0; i < items.Count; ++i)
            {
                ListItem item = items[i];
                string itemText = item.Text;
                string itemValue = item.Value;
                if (null == itemCheck[itemText])
                {
                    itemCheck[itemText] = item;
                    item.Enabled = true;
                }
                else
                {
                    if (!string.IsNullOrEmpty(selValue) && 
                        selValue.Equals(itemValue))
                    {
                        ListItem prevSelected = (ListItem)itemCheck[itemText];
                        prevSelected.Enabled = false;
                        itemCheck[itemText] = item;
                        item.Enabled = true;
                    }
                    else
                    {
                        item.Enabled = false;
                    }
                }
            }
        }

        #region Value

        /// <summary>
        /// False means that m_value was assigned through the setter and has not yet been applied to
        /// the drop-down by the first bind.
        /// </summary>
        private bool m_hasValueSet;

        private object m_value;

        public override object Value
        {
            get
            {
                int value = 0;

                // Reading Value builds the controls and binds the data if needed, so it can be
                // called early in the page lifecycle, for example by Validate.
                TryCatch.Run(delegate
                {
                    EnsureChildControls();
                    EnsureUpdateDataSource(false);
                    value = GetLookupID();
                });

                // Returns a boxed positive item ID, or null when nothing valid is selected.
                if (0 < value)
                {
                    return value;
                }
                else
                {
                    return null;
                }
            }
            set
            {
                // Only records the value; it is applied to the drop-down on the first bind in
                // UpdateDataSource, because the list has no items before then.
                m_hasValueSet = false;

                m_value = value;
            }
        }

        private void SetFieldControlValue(object value)
        {
            TryCatch.Run(delegate
            {
                // Compares by reference, so a boxed int equal in value to m_value still counts as
                // a new value.
                if (m_value != value || !m_hasValueSet)
                {
                    m_value = value;
                    m_hasValueSet = true;

                    ListItem selectedItem = null;
                    if (null != value)
                    {
                        string itemId = string.Empty;
                        if (value is string)
                        {
                            TryCatch.Run(delegate
                            {
                                // A string in lookup format such as "5;#Name" gives ID "5"; if
                                // parsing throws, the second delegate receives the exception and
                                // the whole string is used as the ID.
                                SPFieldLookupValue lookupValue = new SPFieldLookupValue((string)value);
                                itemId = lookupValue.LookupId.ToString();
                            }, delegate(Exception ex)
                            {
                                itemId = (string)value;
                            });
                        }
                        else if (value is int)
                        {
                            itemId = ConvertUtility.ConvertIntegerToString((int)value);
                        }
                        else if (value is SPFieldLookupValue)
                        {
                            itemId = ConvertUtility.ConvertIntegerToString(((SPFieldLookupValue)value).LookupId);
                        }

                        if (!string.IsNullOrEmpty(itemId))
                        {
                            selectedItem = m_dropList.Items.FindByValue(itemId);
                        }
                    }

                    // Unknown value types or IDs that are not in the list fall back to the first
                    // item, or to no selection when the list is empty.
                    if (null == selectedItem)
                    {
                        m_dropList.SelectedIndex = (0 < m_dropList.Items.Count ? 0 : -1);
                    }
                    else
                    {
                        m_dropList.SelectedIndex = m_dropList.Items.IndexOf(selectedItem);
                    }
                }
            });
        }
        #endregion

        #region DataSource

        public override object ItemFieldValue
        {
            get
            {
                object itemValue = base.ItemFieldValue;
                // In New mode the field's typed default value is returned, unless the postback
                // carries this drop-down's value, in which case the stored item value is used as
                // in the other modes.
                if (ControlMode != SPControlMode.New || 
                    (Page.IsPostBack && 
                        (m_dropList == null || 
                        null != Page.Request[m_dropList.UniqueID])))
                {
                    return itemValue;
                }
                else
                {
                    return ((CascadedLookupField)Field).GetDefaultFieldValueTyped();
                }
            }
            set
            {
                base.ItemFieldValue = value;
            }
        }

        void UpdateDataSource()
        {
            // The parent's current value is refreshed first so that the field filters its DataView
            // by it before binding.
            CascadedLookupHelper.RefreshCascadedFilterLookupValue(this);
            ((CascadedLookupField)Field).UpdateDataSource();

            if (m_dropList != null)
            {
                // First bind applies the value assigned to Value (else the stored item value)
                // unless the browser already posted a selection; later binds keep the previous
                // selection when it still exists.
                bool firstTime = (null == m_dropList.DataSource || 0 == m_dropList.Items.Count);
                // Captured before the selection is cleared, so a later rebind can restore the
                // previous choice.
                string oldValue = m_dropList.SelectedValue;
                m_dropList.SelectedIndex = -1;
                m_dropList.DataSource = DataSource;
                m_dropList.DataBind();

                if (firstTime && 
                    (!Page.IsPostBack || null == Page.Request.Form[m_dropList.UniqueID]))
                {
                    // Uses the value assigned through the setter while it is pending and non-null;
                    // otherwise it uses the item value, which in New mode can be the field
                    // default.
                    SetFieldControlValue(m_hasValueSet || null == m_value ? ItemFieldValue : m_value);
                }
                else
                {
                    ControlUtility.SetDropDownSelectedValue(m_dropList, oldValue);
                }

                // Runs after the final selection is known, so that the selected entry is the
                // duplicate kept enabled.
                RemoveDuplicatedItems(m_dropList.SelectedValue);
            }
        }

        private DataView DataSource
        {
            get
            {
                CascadedLookupField cascadedField = (CascadedLookupField)Field;
                DataView dv = cascadedField.DataSource;
                // Getting the data source also refreshes the add-new link with the field's
                // new-form URL, so each bind keeps that link current.
                _addNewButtonImpl.UpdateLinkNewFormUrl(cascadedField._sourceListNewFormURL);

                return dv;
            }
        }

        #endregion

        internal AddNewButtonImpl AddNewButtonImpl
        {
            get
            {
                return _addNewButtonImpl;
            }
        }

        #region ICascadedLookup 成员

        string ICascadedLookup.ParentLookupFieldName
        {
            get
            {
                CascadedLookupField cascField = (CascadedLookupField)Field;
                return cascField.CascadedLookupParentColumnName;
            }
        }

        #endregion

        #region ICascadedLookupItemsAdding 成员

        string ICascadedLookupItemsAdding.EventTarget
        {
            get
            {
                EnsureChildControls();
                if (null == _panelContent)
                {
                    // An empty string tells callers that there is no postback target in Display
                    // mode.
                    return "";
                }
                else
                {
                    return _panelContent.UniqueID;
                }
            }
        }

        #endregion

        #region BaseFieldControl

        public override void Validate()
        {
            base.Validate();
            if (base.ControlMode != SPControlMode.Display && base.IsValid)
            {
                base.Validate();
                // Value is null whenever no positive ID is selected, so an empty or placeholder
                // selection fails a required field with SharePoint's standard message.
                if (base.Field.Required && (Value == null))
                {
                    base.IsValid = false;
                    base.ErrorMessage = SPResource.GetString("MissingRequiredField", new object[0]);
                }
            }
        }
        #endregion
    }
}
