/*
 * Specializes SharePoint's LookupField by post-processing the TextBox or DropDownList found among
 * its direct children after base.CreateChildControls, and it turns off view state on that control.
 * On a postback in text-box mode, it fills the text from the posted "$Lookup" value. Before
 * rendering, it either attaches the rows as a "choices" attribute on the text box or rebinds the
 * drop-down to the field's DataSource while keeping the prior selection. Both paths read
 * CommonLookupField.DataSource rows through the "TextField" and "ValueField" columns.
 */
using System;
using System.Data;
using System.Text;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
namespace Jaldevex.Common
{
	//Inherit from LookupField not BaseFieldControl because LookupField to enable selecting multiple values from a lookup list 
	public class CommonLookupFieldControl : LookupField
	{
		private DropDownList m_dropList;
		private TextBox m_tbx;

		protected override void CreateChildControls()
		{
			base.CreateChildControls();

			TryCatch.Run(delegate
			{
				// Stop TextBox control from maintaining its state 
				m_tbx = FindControlByType<TextBox>(this);
				if (m_tbx == null) { m_dropList = FindControlByType<DropDownList>(this); } // only one of them can exist
				if (m_tbx != null) { m_tbx.EnableViewState = false; }
				if (m_dropList != null) { m_dropList.EnableViewState = false; }
			});
		}

		/// <summary>
		/// Checks direct children only, not descendants; returns the first control of type T, or
		/// null.
		/// </summary>
		private T FindControlByType<T>(Control container) where T : Control
		{
			for (int i = 0; i < container.Controls.Count; i++)
			{
				Control control = container.Controls[i];
				if (control is T)
				{
					return (T)control;
				}
			}
			return default(T);
		}

		/// <summary>
		/// Scans every row; ValueField must hold a boxed int for the cast. If several rows match,
		/// the last one's TextField wins, and the result is empty when none match.
		/// </summary>
		private string GetItemTextFromDataSource(int itemId)
		{
			String text = string.Empty;
			foreach (DataRow row in ((CommonLookupField)this.Field).DataSource.Table.Rows)
			{
				object pk = row["ValueField"];
				if (pk != null)
				{
					int ipk = (int)pk;
					if (ipk == itemId)
					{
						text = row["TextField"] as string;
					}
				}
			}
			return text;
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);

			TryCatch.Run(delegate
			{
				if (this.Page.IsPostBack && m_tbx != null && m_dropList == null)
				{
					// If user pick up reference from selection list.
					string strPK = this.Page.Request.Form[this.UniqueID + "$Lookup"];
					int intPK = -1;
					// Only positive integers count; a missing, non-numeric, zero or negative value
					// leaves the text unchanged.
					if (!string.IsNullOrEmpty(strPK) && int.TryParse(strPK, out intPK) && 0 < intPK)
					{
						m_tbx.Text = this.GetItemTextFromDataSource(intPK);
					}
				}
			});
		}

		protected override void OnPreRender(EventArgs e)
		{
			base.OnPreRender(e);

			TryCatch.Run(delegate
			{
				CommonLookupField field = (CommonLookupField)this.Field;

				if (m_tbx != null)
				{
					m_tbx.Attributes["choices"] = this.Choices;
				}
				else if (m_dropList != null)
				{
					// bind - for select using <select> tag
					string currentValue = m_dropList.SelectedValue;
					// The posted value is remembered, the selection cleared, the list rebound and
					// the same value reselected; a DropDownList cannot render with more than one
					// selected item.
					if (m_dropList.SelectedItem != null)
					{
						m_dropList.SelectedItem.Selected = false;
					}
					m_dropList.DataSource = field.DataSource;
					m_dropList.DataBind();

					if (!string.IsNullOrEmpty(currentValue))
					{
						ListItem item = this.DropDownList.Items.FindByValue(currentValue);
						if (item != null && !item.Selected)
						{
							this.DropDownList.SelectedItem.Selected = false;
							item.Selected = true;
						}
					}
				}

				new EditLinkImpl(this, m_dropList, m_tbx).OnPreRender();
			});
		}



		/// <summary>
		/// Overridable rendering hook that Render calls after queuing the id attribute.
		/// </summary>
		protected virtual void OwnRender(HtmlTextWriter writer)
		{
			base.Render(writer);
		}

		/// <summary>
		/// The id attribute is queued for the first tag that OwnRender writes.
		/// </summary>
		protected override void Render(HtmlTextWriter writer)
		{
			TryCatch.Run(delegate
			{
				writer.AddAttribute(HtmlTextWriterAttribute.Id, this.ClientID);
				OwnRender(writer);
			});
		}

		/// <summary>
		/// Joins rows as text|value pairs with single "|" separators, doubling any "|" in the text.
		/// Example: rows ("A|B", 1) and ("C", 2) give "A||B|1|C|2". A null DataSource gives an
		/// empty string.
		/// </summary>
		private string Choices
		{
			get
			{
				StringBuilder choices = new StringBuilder();
				DataView dataView = ((CommonLookupField)this.Field).DataSource;
				bool isFirst = true;
				if (dataView != null)
				{
					foreach (DataRow itemData in dataView.Table.Rows)
					{
						string itemText = itemData["TextField"] as string;
						itemText = itemText.Replace("|", "||");

						if (!isFirst)
						{
							choices.Append("|");
						}
						else
						{
							isFirst = false;
						}
						choices.Append(itemText);
						choices.AppendFormat("|{0}", itemData["ValueField"]);
					}
				}
				return choices.ToString();
			}
		}

		protected DropDownList DropDownList
		{
			get
			{
				return this.m_dropList;
			}
		}

		protected TextBox TextBox
		{
			get
			{
				return this.m_tbx;
			}
		}

		public override object Value
		{
			get
			{
				return base.Value;
			}
			set
			{
				base.Value = value;
			}
		}
	}
}
