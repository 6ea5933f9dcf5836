/*
 * Edits the relationship settings of a SharePoint lookup field: whether it is a relationship
 * lookup, and whether referential integrity is enforced with cascade or restrict delete. On the
 * first request, or when the target list changes, InitializeWithField decides which of the
 * section, the relationship checkbox and the integrity panel are shown. It keeps the two flags in
 * ViewState so later postbacks reuse them. GetDeleteBehaviorInternal gives the initial states of
 * the inputs, taken from the field on first load and from the posted form afterwards. OnSaveChange
 * reads the same posted form values and writes them onto the field, guarded by those ViewState
 * flags.
 */
using System;
using System.Data;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Jaldevex.Common.Common;

namespace Jaldevex.Common
{
	public class CommonLookupRelationshipsEditor : UserControl
	{
		protected SPFieldLookup fldLookup;
		protected InputFormSection inputSectionLookupRelationships;
		protected string m_allowMultiValClientId;
		/// <summary>
		/// An unset ViewState entry reads as false, as it also does for IsRIPanelVisible and
		/// IsHidden.
		/// </summary>
		protected bool IsRelationshipCheckboxVisible
		{
			get
			{
				if (this.ViewState["IsRelationshipCheckboxVisible"] == null)
					return false;
				else
					return (bool)this.ViewState["IsRelationshipCheckboxVisible"];
			}
			set
			{
				this.ViewState["IsRelationshipCheckboxVisible"] = value;
			}
		}
		protected bool IsRIPanelVisible
		{
			get
			{
				if (this.ViewState["IsRIPanelVisible"] == null)
					return false;
				else
					return (bool)this.ViewState["IsRIPanelVisible"];
			}
			set
			{
				this.ViewState["IsRIPanelVisible"] = value;
			}
		}

		/// <summary>
		/// Yields None unless EnforceRI was posted as on and the choice is Cascade or Restrict. For
		/// example, EnforceRI on with Restrict gives Restrict, while an absent EnforceRI gives None
		/// whatever was chosen.
		/// </summary>
		private void GetDeleteBehaviorFromRequestForm(out SPRelationshipDeleteBehavior deleteBehavior, out bool bRIEnforced)
		{
			deleteBehavior = SPRelationshipDeleteBehavior.None;
			bRIEnforced = false;
			string strRIEnforced = Request.Form["EnforceRI"];
			string strDeleteBehavior = Request.Form["ChooseRelationshipDeleteBehavior"];
			if (!string.IsNullOrEmpty(strRIEnforced) && Utility.StsCompareStrings(strRIEnforced, "on"))
				bRIEnforced = true;
			if (bRIEnforced && !string.IsNullOrEmpty(strDeleteBehavior) && (Utility.StsCompareStrings(strDeleteBehavior, "Cascade") || Utility.StsCompareStrings(strDeleteBehavior, "Restrict")))
			{
				deleteBehavior = (SPRelationshipDeleteBehavior)Enum.Parse(typeof(SPRelationshipDeleteBehavior), strDeleteBehavior);
			}
		}

		/// <summary>
		/// Restrict is checked whenever integrity is not enforced, which makes it the default
		/// choice. On first load, a null field gives enforce false, cascade false, restrict true
		/// and relationship true; a field with Cascade gives enforce true, cascade true, restrict
		/// false. On postback the values echo what the form sent, and a missing IsRelationship
		/// value reads as false.
		/// </summary>
		protected void GetDeleteBehaviorInternal(out bool bCascadeDeleteChecked, out bool bRestrictDeleteChecked, out bool bEnforceRI, out bool bIsRelationship)
		{
			SPRelationshipDeleteBehavior deleteBehavior;
			string strEnforceRI;
			string strChoose;
			string strIsRelationship;
			bool bIsPostBack = Page.IsPostBack;
			if (!bIsPostBack)
			{
				deleteBehavior = (fldLookup != null) ? fldLookup.RelationshipDeleteBehavior : SPRelationshipDeleteBehavior.None;
				bEnforceRI = deleteBehavior == SPRelationshipDeleteBehavior.None ? false : true;
				bCascadeDeleteChecked = deleteBehavior == SPRelationshipDeleteBehavior.Cascade;
				bRestrictDeleteChecked = deleteBehavior == SPRelationshipDeleteBehavior.Restrict || bEnforceRI == false;
				bIsRelationship = (fldLookup == null) ? true : fldLookup.IsRelationship;
			}
			else
			{
				strEnforceRI = Request.Form["EnforceRI"];
				strChoose = Request.Form["ChooseRelationshipDeleteBehavior"];
				bEnforceRI = !string.IsNullOrEmpty(strEnforceRI) ? Utility.StsCompareStrings(strEnforceRI, "on") : false;
				bCascadeDeleteChecked = !string.IsNullOrEmpty(strChoose) ? Utility.StsCompareStrings(strChoose, "Cascade") : false;
				bRestrictDeleteChecked = !string.IsNullOrEmpty(strChoose) ? Utility.StsCompareStrings(strChoose, "Restrict") : false;
				if (!bEnforceRI)
					bRestrictDeleteChecked = true;
				strIsRelationship = Request.Form["IsRelationship"];
				bIsRelationship = !string.IsNullOrEmpty(strIsRelationship) ? Utility.StsCompareStrings(strIsRelationship, "on") : false;
			}
		}
		public bool IsHidden
		{
			get
			{
				if (this.ViewState["IsHidden"] == null)
					return false;
				else
					return (bool)this.ViewState["IsHidden"];
			}
			set
			{
				this.ViewState["IsHidden"] = value;
			}
		}

		public void InitializeWithField(SPFieldLookup lookupField, string allowMultiValClientId, bool bTargetListChanged)
		{
			fldLookup = lookupField;
			m_allowMultiValClientId = allowMultiValClientId;
			// Visibility is recomputed only on the first request or after the target list changes;
			// other postbacks keep the earlier ViewState values.
			if (!Page.IsPostBack || bTargetListChanged)
			{
				inputSectionLookupRelationships.Visible = true;
				IsRIPanelVisible = true;
				IsRelationshipCheckboxVisible = true;
				// A hidden editor, or a request without a current list, hides both parts.
				if (IsHidden || SPContext.Current.List == null)
				{
					IsRIPanelVisible = false;
					IsRelationshipCheckboxVisible = false;
				}
				else if (lookupField != null)
				{
					if (!SPUtility.DoesFieldSupportIsRelationship(lookupField))
					{
						IsRelationshipCheckboxVisible = false;
						IsRIPanelVisible = false;
					}
					// Integrity is offered only for lookups into the current web, and not for
					// CountRelated fields.
					if (lookupField.LookupWebId != SPContext.Current.Web.ID || lookupField.CountRelated)
					{
						IsRIPanelVisible = false;
					}
					// A field that is already a relationship has no checkbox, so that setting
					// cannot be turned off here.
					if (lookupField.IsRelationship)
					{
						IsRelationshipCheckboxVisible = false;
					}
				}
				else
				{
					// A null field shows the integrity panel but not the checkbox.
					IsRelationshipCheckboxVisible = false;
				}

				// The whole section is hidden when neither part is shown.
				if (!IsRelationshipCheckboxVisible && !IsRIPanelVisible)
				{
					inputSectionLookupRelationships.Visible = false;
				}
			}
		}
		public void OnSaveChange(SPFieldLookup lookupField)
		{
			// Nothing is written when the section is hidden.
			if (inputSectionLookupRelationships.Visible)
			{
				string strIsRelationship = Request.Form["IsRelationship"];
				bool isRelationship = true;
				SPRelationshipDeleteBehavior deleteBehavior = SPRelationshipDeleteBehavior.None;
				bool bRIEnforced = false;
				if (IsRIPanelVisible)
				{
					GetDeleteBehaviorFromRequestForm(out deleteBehavior, out bRIEnforced);
					// Enforcing integrity needs the lookup field to be indexed. It is indexed here
					// unless the current list already has SPFieldIndexCollection.Capacity or more
					// indexed fields, in which case an SPException is thrown before this method
					// changes the field.
					if (bRIEnforced && !lookupField.Indexed)
					{
						int indexedFieldCount = 0;
						foreach (SPField field in SPContext.Current.List.Fields)
						{
							if (field.Indexed)
							{
								indexedFieldCount++;
							}
						}
						if (indexedFieldCount >= SPFieldIndexCollection.Capacity)
						{
							throw new SPException(SPResource.GetString("TooManyIndexedFieldsFromFldEdit", new object[] { SPFieldIndexCollection.Capacity }));
						}
						lookupField.Indexed = true;
					}
					// When integrity is not enforced this writes None, removing any earlier delete
					// behavior.
					lookupField.RelationshipDeleteBehavior = deleteBehavior;
				}
				if (IsRelationshipCheckboxVisible)
				{
					if (!string.IsNullOrEmpty(strIsRelationship) && Utility.StsCompareStrings(strIsRelationship, "on"))
					{
						isRelationship = true;
					}
					else
					{
						isRelationship = false;
					}
					// A chosen delete behavior forces the field to be a relationship even if the
					// checkbox was unticked. For example, an unticked box with EnforceRI on and
					// Restrict still sets IsRelationship to true.
					if (deleteBehavior != SPRelationshipDeleteBehavior.None)
					{
						isRelationship = true;
					}
					lookupField.IsRelationship = isRelationship;
				}
			}
		}
	}
}
