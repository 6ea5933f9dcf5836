/*
 * Server-side half of a two-list picker: callers register choices and an initially selected set,
 * and the control serializes them into hidden inputs for the client script groupeditempicker.js.
 * OnPreRender resolves the group, candidate, result, description and button controls by ID. It
 * then registers a per-instance script object and a GipInitializeGroup startup call, and wires
 * those elements' events to Gip functions on that object. Render writes three hidden inputs whose
 * names match the keys LoadPostData reads back, so the current selection, the choice data and the
 * initial selection travel with the form. Values are encoded by TokenWriter and decoded by
 * GetTokens.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Text;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using System.Web.UI.HtmlControls;


using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;


namespace Jaldevex.Common
{
	public class CommonGroupedItemPickerEnabler : Control, IPostBackDataHandler
	{
		private string m_addButtonId;
		private string m_candidateControlId;
		/// <summary>
		/// Choices to offer; serialized into m_data at render time and sorted in place by Comparer.
		/// </summary>
		private List<CommonPickerItem> m_choices;
		/// <summary>
		/// Raw token string posted in the main hidden input; SelectedIds reads it as id/name pairs.
		/// </summary>
		private string m_current;
		/// <summary>
		/// Cached serialized choices. Once set, by GetDataString or by LoadPostData, it is returned
		/// as is and m_choices is not serialized again.
		/// </summary>
		private string m_data;
		private string m_descriptionControlId;
		private string m_groupControlId;
		/// <summary>
		/// Cached serialized initial selection, with the same caching rule as m_data.
		/// </summary>
		private string m_initial;
		private List<CommonPickerItem> m_initialSelection;
		private int m_minimumWidth;
		/// <summary>
		/// Running counter shared by AddItemHtml and AddSelectedItem; each new CommonPickerItem
		/// gets the next value.
		/// </summary>
		private int m_order;
		private string m_removeButtonId;
		private string m_resultControlId;
		/// <summary>
		/// Set by AddSelectedItem and Clear; on a postback it decides whether the last
		/// GipInitializeGroup argument is true.
		/// </summary>
		private bool m_updateSelectedItems;
		/// <summary>
		/// Orders by Group, then Name, then Id, using each property's CompareTo; Name and Id are
		/// compared only when the groups are equal. Example: group "B", name "a" sorts after group
		/// "A", name "z".
		/// </summary>
		internal class ChoiceComparer : IComparer<CommonPickerItem>
		{
			public int Compare(CommonPickerItem c1, CommonPickerItem c2)
			{
				if (c1 == c2)
				{
					return 0;
				}
				int comparison = c1.Group.CompareTo(c2.Group);
				if (comparison == 0)
				{
					comparison = c1.Name.CompareTo(c2.Name);
					if (comparison != 0)
					{
						return comparison;
					}
					comparison = c1.Id.CompareTo(c2.Id);
					if (comparison == 0)
					{
						return 0;
					}
				}
				return comparison;
			}
		}

		/// <summary>
		/// Builds the format read by GetTokens: tokens are separated by "|t" and any "|" inside a
		/// token is doubled. Example: writing "a" then "x|y" gives "a|tx||y".
		/// </summary>
		internal class TokenWriter
		{
			private readonly StringBuilder m_sb;

			public TokenWriter()
			{
				this.m_sb = new StringBuilder();
			}

			/// <summary>
			/// Clears the supplied builder, so anything an earlier writer left in a shared
			/// StringBuilder is lost; callers must take ToString first.
			/// </summary>
			public TokenWriter(StringBuilder sb)
			{
				this.m_sb = sb;
				this.Reset();
			}

			/// <summary>
			/// Splits on "|t" outside escaped "||" pairs, then turns "||" back into "|". A trailing empty token is
			/// dropped; a leading empty token is kept.
			/// </summary>
			public static string[] GetTokens(string s)
			{
				ArrayList tokens = new ArrayList();
				if (!string.IsNullOrEmpty(s))
				{
					// Starts at -2 so that iStart + 2, the first character after a separator, is 0
					// for the first token. Example: for "a|tb||c", the separator at index 1 yields
					// "a", and the tail from index 3, "b||c", becomes "b|c".
					int iStart = -2;
					// Search arguments.
					for (int iCur = 0; iCur < s.Length - 1; iCur++)
					{
						// An escaped "||" pair is skipped whole.
						if (s[iCur] == '|' && s[iCur + 1] == '|')
						{
							iCur++;
						}
						// Save the current starting point.
						else if (s[iCur] == '|' && s[iCur + 1] == 't')
						{
							tokens.Add(s.Substring(iStart + 2, iCur - (iStart + 2)).Replace("||", "|"));
							// iStart points at the '|' of the separator, so the next token begins
							// two characters later.
							iStart = iCur;
							// The end of the first argument was found;
							// start searching for the next argument beyond the separator.
							iCur++;
						}
					}
					// Add the last argument if non-empty.
					if (iStart + 2 < s.Length)
					{
						tokens.Add(s.Substring(iStart + 2, s.Length - (iStart + 2)).Replace("||", "|"));
					}
				}
				return (string[])tokens.ToArray(typeof(string));
			}

			public void Reset()
			{
				this.m_sb.Remove(0, this.m_sb.Length);
			}

			public override string ToString()
			{
				return this.m_sb.ToString();
			}

			/// <summary>
			/// A separator is added only when the builder is non-empty, so an empty first token
			/// leaves no trace: Write("") then Write("b") gives "b".
			/// </summary>
			public void Write(string s)
			{
				if (this.m_sb.Length != 0)
				{
					this.m_sb.Append("|t");
				}
				if (s.IndexOf("|") < 0)
				{
					this.m_sb.Append(s);
				}
				else
				{
					this.m_sb.Append(s.Replace("|", "||"));
				}
			}

			public int Length
			{
				get
				{
					return this.m_sb.Length;
				}
			}
		}

		public void AddChoice(string id, string name, string description, string group)
		{
			this.AddItem(id, name, description, group);
		}

		public void AddInitialSelection(string id, string name)
		{
			this.AddSelectedItem(id, name);
		}

		/// <summary>
		/// Encodes the plain-text description with SharePoint's simple-formatting HTML encoder,
		/// then delegates; call AddItemHtml directly when the description is already HTML.
		/// </summary>
		public void AddItem(string id, string name, string description, string group)
		{
			if (description == null)
			{
				description = string.Empty;
			}
			// htmlencode before add an item
			this.AddItemHtml(id, name, SPHttpUtility.HtmlEncodeAllowSimpleTextFormatting(description), group);
		}

		/// <summary>
		/// A null id or name throws ArgumentNullException and an empty one throws
		/// ArgumentOutOfRangeException. A null description or group becomes empty. Duplicate ids
		/// are not checked.
		/// </summary>
		public void AddItemHtml(string id, string name, string descriptionHtml, string group)
		{
			if (id == null)
			{
				throw new ArgumentNullException("id");
			}
			if (id.Length == 0)
			{
				throw new ArgumentOutOfRangeException("id");
			}
			if (name == null)
			{
				throw new ArgumentNullException("name");
			}
			if (name.Length == 0)
			{
				throw new ArgumentOutOfRangeException("name");
			}
			if (descriptionHtml == null)
			{
				descriptionHtml = string.Empty;
			}
			if (group == null)
			{
				group = string.Empty;
			}
			if (this.m_choices == null)
			{
				this.m_choices = new List<CommonPickerItem>();
			}
			this.m_choices.Add(new CommonPickerItem(this.m_order++, id, name, descriptionHtml, group));
		}

		/// <summary>
		/// Uses the same id and name checks as AddItemHtml and stores an empty description and
		/// group. The flag makes OnPreRender pass true as the last GipInitializeGroup argument even
		/// on a postback.
		/// </summary>
		public void AddSelectedItem(string id, string name)
		{
			if (id == null)
			{
				throw new ArgumentNullException("id");
			}
			if (id.Length == 0)
			{
				throw new ArgumentOutOfRangeException("id");
			}
			if (name == null)
			{
				throw new ArgumentNullException("name");
			}
			if (name.Length == 0)
			{
				throw new ArgumentOutOfRangeException("name");
			}
			if (this.m_initialSelection == null)
			{
				this.m_initialSelection = new List<CommonPickerItem>();
			}
			this.m_initialSelection.Add(new CommonPickerItem(this.m_order++, id, name, "", ""));
			this.m_updateSelectedItems = true;
		}

		/// <summary>
		/// Drops the choices, the initial selection and both cached strings, so the next render
		/// rebuilds them from items added afterwards. It also forces the last GipInitializeGroup
		/// argument to true.
		/// </summary>
		public void Clear()
		{
			this.m_choices = null;
			this.m_data = null;
			this.m_initial = null;
			this.m_initialSelection = null;
			this.m_updateSelectedItems = true;
		}

		/// <summary>
		/// Tries the naming container first and searches the whole page tree only if that fails;
		/// returns null when neither finds the id.
		/// </summary>
		private static Control FindControlByWalking(Control namingContainer, string id)
		{
			Control control = namingContainer.FindControl(id);
			if (control == null)
			{
				return FindControlByWalkingInner(namingContainer.Page, id);
			}
			return control;
		}

		/// <summary>
		/// Depth-first search that checks a control before its children and compares IDs
		/// case-insensitively with the invariant culture; the first match wins.
		/// </summary>
		internal static Control FindControlByWalkingInner(Control rootControl, string id)
		{
			if (string.Compare(rootControl.ID, id, true, CultureInfo.InvariantCulture) == 0)
			{
				return rootControl;
			}
			IEnumerator enumerator = rootControl.Controls.GetEnumerator();
			Control control;
			while (enumerator.MoveNext())
			{
				Control childControl = (Control)enumerator.Current;
				control = FindControlByWalkingInner(childControl, id);
				if (control != null)
				{
					return control;
				}
			}
			return null;
		}

		/// <summary>
		/// Returns the cached m_data if present. Otherwise it sorts m_choices in place with
		/// Comparer and writes four tokens per enabled choice: id, name, description HTML and
		/// group. The loop returns on its first pass, so it acts as a non-empty check. No choices
		/// gives an empty string that is not cached.
		/// </summary>
		private string GetDataString(StringBuilder sb)
		{
			if (this.m_data != null)
			{
				return this.m_data;
			}
			if (this.m_choices != null)
			{
				while (this.m_choices.Count != 0)
				{
					// Clears sb, which Render also passes to GetInitialSelectionString; the result
					// is copied out with ToString before that reuse.
					TokenWriter tokenWriter = new TokenWriter(sb);
					this.m_choices.Sort(Comparer);
					using (List<CommonPickerItem>.Enumerator enumerator = this.m_choices.GetEnumerator())
					{
						while (enumerator.MoveNext())
						{
							CommonPickerItem choice = enumerator.Current;
							if (choice.Enabled)
							{
								tokenWriter.Write(choice.Id);
								tokenWriter.Write(choice.Name);
								tokenWriter.Write(choice.DescriptionHtml);
								tokenWriter.Write(choice.Group);
							}
						}
						this.m_data = tokenWriter.ToString();
						return this.m_data;
					}
				}
			}
			return "";
		}

		/// <summary>
		/// Same caching and single-pass pattern as GetDataString, but unsorted: insertion order is
		/// kept and each enabled item gives two tokens, id and name.
		/// </summary>
		private string GetInitialSelectionString(StringBuilder sb)
		{
			if (this.m_initial != null)
			{
				return this.m_initial;
			}
			if (this.m_initialSelection != null)
			{
				while (this.m_initialSelection.Count != 0)
				{
					TokenWriter tokenWriter = new TokenWriter(sb);
					using (List<CommonPickerItem>.Enumerator enumerator = this.m_initialSelection.GetEnumerator())
					{
						while (enumerator.MoveNext())
						{
							CommonPickerItem selectedItem = enumerator.Current;
							if (selectedItem.Enabled)
							{
								tokenWriter.Write(selectedItem.Id);
								tokenWriter.Write(selectedItem.Name);
							}
						}
						this.m_initial = tokenWriter.ToString();
						return this.m_initial;
					}
				}
			}
			return "";
		}

		protected override void OnPreRender(EventArgs e)
		{
			TryCatch.Run(delegate
			{
				HtmlSelect groupControl = null;
				// The group list is optional; without it an empty string fills its argument slot.
				if (!string.IsNullOrEmpty(this.GroupControlId))
				{
					groupControl = (HtmlSelect)FindControlByWalking(this, this.GroupControlId);
				}
				HtmlSelect candidateControl = (HtmlSelect)FindControlByWalking(this, this.CandidateControlId);
				HtmlSelect resultControl = (HtmlSelect)FindControlByWalking(this, this.ResultControlId);
				HtmlGenericControl gencntDescription = null;
				HtmlButton addButton = (HtmlButton)FindControlByWalking(this, this.AddButtonId);
				HtmlButton removeButton = (HtmlButton)FindControlByWalking(this, this.RemoveButtonId);
				if (!string.IsNullOrEmpty(this.DescriptionControlId))
				{
					gencntDescription = (HtmlGenericControl)FindControlByWalking(this, this.DescriptionControlId);
					if (gencntDescription.InnerText.Length == 0)
					{
						throw new SPException("descriptionControl must have non-empty text. Use a space at least");
					}
				}
				ScriptLink.Register(Page, "groupeditempicker.js", false);
				// Each instance gets its own client object, so several pickers on one page keep
				// separate state; the block key includes ClientID for the same reason.
				string objectName = ClientID + "_m";
				string script = "<script language=\"JavaScript\">\nvar " + objectName + " = new Object();\n</script>";
				this.Page.ClientScript.RegisterClientScriptBlock(typeof(GroupedItemPicker), this.ClientID + "_cs", script);
				StringBuilder sb = new StringBuilder();
				// Arguments are positional: the ids of group, candidate, result, description, add,
				// remove, data input, initial input and main input, then minimum width, a constant
				// true and the initial-selection flag.
				sb.Append("GipInitializeGroup(");
				sb.Append(objectName);
				sb.Append(",\"");
				if (groupControl != null)
				{
					sb.Append(groupControl.ClientID);
				}
				sb.Append("\",\"");
				sb.Append(candidateControl.ClientID);
				sb.Append("\",\"");
				sb.Append(resultControl.ClientID);
				sb.Append("\",\"");
				if (gencntDescription != null)
				{
					sb.Append(gencntDescription.ClientID);
				}
				sb.Append("\",\"");
				sb.Append(addButton.ClientID);
				sb.Append("\",\"");
				sb.Append(removeButton.ClientID);
				sb.Append("\",\"");
				sb.Append(this.ClientID + "_data");
				sb.Append("\",\"");
				sb.Append(this.ClientID + "_initial");
				sb.Append("\",\"");
				sb.Append(this.ClientID);
				sb.Append("\",");
				sb.Append(this.m_minimumWidth);
				sb.Append(",");
				sb.Append("true");
				sb.Append(",");
				// True on the first request, or on a postback where AddSelectedItem or Clear ran;
				// false on a plain postback.
				sb.Append((!(this.Page.IsPostBack && !this.m_updateSelectedItems)) ? "true" : "false");
				sb.Append(");");

				Common.WebResourceManager.RegisterStartupScript(this, typeof(CommonGroupedItemPickerEnabler), this.ClientID + "_startup", sb.ToString());
				if (groupControl != null)
				{
					script = "GipRefreshGroup(" + objectName + ");";
					groupControl.Attributes["onchange"] = script;
				}
				script = "GipSelectCandidateItems(" + objectName + ");";
				candidateControl.Attributes["onchange"] = script;
				// A double-click on the candidate list runs the same add script as the button;
				// "return false" in onclick keeps the button from submitting the form.
				script = "GipAddSelectedItems(" + objectName + "); return false";
				addButton.Attributes["onclick"] = script;
				candidateControl.Attributes["ondblclick"] = script;
				script = "GipSelectResultItems(" + objectName + ");";
				resultControl.Attributes["onchange"] = script;
				script = "GipRemoveSelectedItems(" + objectName + "); return false";
				removeButton.Attributes["onclick"] = script;
				resultControl.Attributes["ondblclick"] = script;
			});
		}

		/// <summary>
		/// Writes the main input (id ClientID, name UniqueID), then the data and initial inputs.
		/// Their ids must match those passed to GipInitializeGroup, and their names must match the
		/// keys LoadPostData reads.
		/// </summary>
		protected override void Render(HtmlTextWriter writer)
		{
			TryCatch.Run(delegate
			{
				writer.WriteBeginTag("input");
				writer.WriteAttribute("id", this.ClientID);
				writer.WriteAttribute("name", this.UniqueID);
				writer.WriteAttribute("type", "hidden");
				writer.WriteAttribute("value", this.Context.Server.HtmlEncode(this.m_current));
				writer.Write('>');
				writer.WriteEndTag("input");
				StringBuilder sb = new StringBuilder();
				writer.WriteBeginTag("input");
				writer.WriteAttribute("id", this.ClientID + "_data");
				writer.WriteAttribute("name", this.UniqueID + "$data");
				writer.WriteAttribute("type", "hidden");
				writer.WriteAttribute("value", this.Context.Server.HtmlEncode(this.GetDataString(sb)));
				writer.Write('>');
				writer.WriteEndTag("input");
				writer.WriteBeginTag("input");
				writer.WriteAttribute("id", this.ClientID + "_initial");
				writer.WriteAttribute("name", this.UniqueID + "$initial");
				writer.WriteAttribute("type", "hidden");
				writer.WriteAttribute("value", this.Context.Server.HtmlEncode(this.GetInitialSelectionString(sb)));
				writer.Write('>');
				writer.WriteEndTag("input");
			});
			base.Render(writer);
		}

		public string AddButtonId
		{
			get
			{
				return this.m_addButtonId;
			}
			set
			{
				if (value == null)
				{
					throw new ArgumentNullException("value");
				}
				this.m_addButtonId = value;
			}
		}

		public bool AlwaysAllowRemove
		{
			get
			{
				return true;
			}
			set
			{
			}
		}

		public string CandidateControlId
		{
			get
			{
				return this.m_candidateControlId;
			}
			set
			{
				if (value == null)
				{
					throw new ArgumentNullException("value");
				}
				this.m_candidateControlId = value;
			}
		}

		/// <summary>
		/// Created on first access. Items added through this list skip AddItemHtml's checks and the
		/// m_order counter.
		/// </summary>
		public List<CommonPickerItem> Choices
		{
			get
			{
				if (this.m_choices == null)
				{
					this.m_choices = new List<CommonPickerItem>();
				}
				return this.m_choices;
			}
		}

		/// <summary>
		/// Defaults to ChoiceComparer; null is rejected because GetDataString sorts with it.
		/// </summary>
		public IComparer<CommonPickerItem>	Comparer
		{
			get
			{
				return m_comparer;
			}
			set
			{
				if (value == null)
				{
					throw new ArgumentNullException();
				}
				this.m_comparer = value;
			}
		}

		/// <summary>
		/// Null is rejected, but an empty value means no description element.
		/// </summary>
		public string DescriptionControlId
		{
			get
			{
				return this.m_descriptionControlId;
			}
			set
			{
				if (value == null)
				{
					throw new ArgumentNullException("value");
				}
				this.m_descriptionControlId = value;
			}
		}

		/// <summary>
		/// Unlike the other id properties this accepts null; null or empty means no group list.
		/// </summary>
		public string GroupControlId
		{
			get
			{
				return this.m_groupControlId;
			}
			set
			{
				this.m_groupControlId = value;
			}
		}

		private IComparer<CommonPickerItem> m_comparer = new ChoiceComparer();

		/// <summary>
		/// Rejects negatives; the value is emitted as a number in the GipInitializeGroup call.
		/// </summary>
		public int MinimumWidth
		{
			get
			{
				return this.m_minimumWidth;
			}
			set
			{
				if (value < 0)
				{
					throw new ArgumentOutOfRangeException("value");
				}
				this.m_minimumWidth = value;
			}
		}

		public string RemoveButtonId
		{
			get
			{
				return this.m_removeButtonId;
			}
			set
			{
				if (value == null)
				{
					throw new ArgumentNullException("value");
				}
				this.m_removeButtonId = value;
			}
		}

		public string ResultControlId
		{
			get
			{
				return this.m_resultControlId;
			}
			set
			{
				if (value == null)
				{
					throw new ArgumentNullException("value");
				}
				this.m_resultControlId = value;
			}
		}

		/// <summary>
		/// Takes every even-indexed token of the posted value. Example: "1|tAlpha|t2|tBeta" gives
		/// ["1", "2"]. With no posted value the list is empty.
		/// </summary>
		public List<string> SelectedIds
		{
			get
			{
				string[] tokens = TokenWriter.GetTokens(this.m_current);
				List<string> list = new List<string>();
				for (int i = 0; i < tokens.Length; i += 2)
				{
					list.Add(tokens[i]);
				}
				return list;
			}
		}

		public string[] SelectedTokens
		{
			get
			{
				return TokenWriter.GetTokens(this.m_current);
			}
		}



		/// <summary>
		/// ASP.NET calls this for the posted key equal to UniqueID, which the main hidden input
		/// supplies. Missing fields become empty strings, so after a postback m_data and m_initial
		/// are non-null and choices added later are not serialized unless Clear runs first.
		/// Returning false means RaisePostDataChangedEvent is not raised.
		/// </summary>
		bool IPostBackDataHandler.LoadPostData(string postDataKey, NameValueCollection values)
		{
			TryCatch.Run(delegate
			{
				string postedValue = values[this.UniqueID];
				if (postedValue == null)
				{
					postedValue = "";
				}
				this.m_current = postedValue;
				postedValue = values[this.UniqueID + "$data"];
				if (postedValue == null)
				{
					postedValue = "";
				}
				this.m_data = postedValue;
				postedValue = values[this.UniqueID + "$initial"];
				if (postedValue == null)
				{
					postedValue = "";
				}
				this.m_initial = postedValue;
			});
			return false;
		}

		void IPostBackDataHandler.RaisePostDataChangedEvent()
		{
		}
	}
}
