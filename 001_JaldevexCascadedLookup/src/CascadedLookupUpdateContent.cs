/*
 * Div placed inside a cascaded lookup's UpdatePanel that acts as the postback target for the
 * drop-down and coordinates rebinding across related field controls on the same form. When a
 * postback is raised, it first walks up through the parent controls and then refreshes the
 * children, and optionally the siblings, forwarding binding requests to the owning field control.
 * The UpdatePanel's UpdateMode doubles as a per-request marker that a panel has already been
 * refreshed.
 */
using System;
using Microsoft.SharePoint.WebControls;
using System.Collections;
using System.Web.UI;
using Microsoft.SharePoint.Utilities;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using System.Web.UI.HtmlControls;
using Jaldevex.Common;

namespace Jaldevex.CascadedLookup
{
    internal class CascadedLookupUpdateContent : HtmlGenericControl, IPostBackEventHandler, ICascadedLookup, ICascadedLookupItemsAdding
    {
        BaseFieldControl _fieldControl;
        UpdatePanel _updatePanel;

        public CascadedLookupUpdateContent(BaseFieldControl fieldControl, UpdatePanel updatePanel)
            : base("div")
        {
            _fieldControl = fieldControl;
            _updatePanel = updatePanel;
        }

        /// <summary>
        /// Forwards to the owning field control, which binds at most once per request unless force
        /// is set.
        /// </summary>
        void ICascadedLookup.EnsureUpdateDataSource(bool force)
        {
            ICascadedLookup cf = _fieldControl as ICascadedLookup;
            if (null != cf)
            {
                cf.EnsureUpdateDataSource(force);
            }
        }

        void ICascadedLookupItemsAdding.OnItemAdded(SPListItem item)
        {
            ((ICascadedLookupItemsAdding)_fieldControl).OnItemAdded(item);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
        }

        public void RefreshChildCascadedLookups(bool includeSibling)
        {
            // Switching to Always both makes the panel re-render in the async response and marks
            // it as visited, so a chain that loops back to this control stops here.
            if (UpdatePanelUpdateMode.Always != _updatePanel.UpdateMode)
            {
                _updatePanel.UpdateMode = UpdatePanelUpdateMode.Always;
                ((ICascadedLookup)this).EnsureUpdateDataSource(false);
                ArrayList fieldControlCollection = _fieldControl.ItemContext.FormContext.FieldControlCollection;
                string parentFieldName = FieldUtility.GetFieldInternalName(_fieldControl);
                for (int i = 0; i < fieldControlCollection.Count; ++i)
                {
                    BaseFieldControl fc = fieldControlCollection[i] as BaseFieldControl;
                    if (null != fc)
                    {
                        ICascadedLookup cf = fc as ICascadedLookup;
                        // The control compares internal names to skip itself, then refreshes
                        // direct children (fields whose parent is this field) and, when
                        // includeSibling is set, fields that share this field's parent.
                        if (null != cf && FieldUtility.GetFieldInternalName(fc) != parentFieldName)
                        {
                            if (
                                parentFieldName.Equals(cf.ParentLookupFieldName,StringComparison.InvariantCultureIgnoreCase) ||
                                (includeSibling && ((ICascadedLookup)_fieldControl).ParentLookupFieldName.Equals(cf.ParentLookupFieldName, StringComparison.InvariantCultureIgnoreCase)))
                            {
                                ((ICascadedLookup)fc).RefreshChildCascadedLookups(false);
                            }
                        }
                    }
                }
            }
        }

        public void RefreshParentCascadedLookup(bool handler)
        {
            // Recursion reaches the root ancestor first, so ancestors bind from the top down
            // before this control.
            var parent = CascadedLookupHelper.GetParentCascadedControl(_fieldControl);
            if (null != parent && parent is ICascadedLookup)
            {
                ((ICascadedLookup)parent).RefreshParentCascadedLookup(false);
            }
            // The control that raised the postback does not bind here; it binds in
            // RefreshChildCascadedLookups, which the postback handler calls next.
            if (!handler)
            {
                ((ICascadedLookup)this).EnsureUpdateDataSource(false);
            }
        }

        #region IPostBackEventHandler 成员

        /// <summary>
        /// The event argument is ignored; any postback aimed at this div refreshes the whole chain
        /// around its field.
        /// </summary>
        void IPostBackEventHandler.RaisePostBackEvent(string eventArgument)
        {
            TryCatch.Run(delegate
            {
                RefreshParentCascadedLookup(true);
                RefreshChildCascadedLookups(true);
            });
        }

        #endregion

        #region ICascadedLookupItemsAdding 成员

        string ICascadedLookupItemsAdding.EventTarget
        {
            get { return ""; }
        }

        #endregion

        #region ICascadedLookup 成员

        public string ParentLookupFieldName
        {
            get
            {
                var cascField = (CascadedLookupField)_fieldControl.Field;
                return cascField.CascadedLookupParentColumnName;
            }
        }

        #endregion
    }
}
