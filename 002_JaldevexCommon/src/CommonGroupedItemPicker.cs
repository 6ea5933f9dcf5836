/*
 * Builds a two-list picker control. The left multi-select holds candidates and the right one holds
 * results, with Add and Remove buttons between them in a one-row, five-cell table. A
 * CommonGroupedItemPickerEnabler child is added first and is then given the ids of the two lists
 * and the two buttons. Every public member calls EnsureChildControls and forwards to that enabler,
 * so they can be called at any point in the page life cycle. Most members run inside TryCatch.Run,
 * which logs an exception and then rethrows it.
 */
using System;
using System.Collections.Generic;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;

namespace Jaldevex.Common
{
    public class CommonGroupedItemPicker : Control
    {
        /// <summary>
        /// Created only in CreateChildControls, so every member reaches it through
        /// EnsureChildControls first, never directly.
        /// </summary>
        private CommonGroupedItemPickerEnabler _pickerEnabler = null;

        /// <summary>
        /// Forwards to the enabler; id, name, description and group are passed through unchanged,
        /// and any exception is logged and rethrown by TryCatch.Run.
        /// </summary>
        public void AddChoice(string id, string name, string description, string group)
        {
            TryCatch.Run(() =>
            {
                EnsureChildControls();
                _pickerEnabler.AddChoice(id, name, description, group);
            });
        }

        public void AddSelectedItem(string id, string name)
        {
            TryCatch.Run(() =>
            {
                EnsureChildControls();
                _pickerEnabler.AddSelectedItem(id, name);
            });
        }

        /// <summary>
        /// Fills one layout cell with a 143 by 125 multi-select list; selectId must be one of the
        /// ids later handed to the enabler in CreateChildControls.
        /// </summary>
        private void BuildSelectElement(HtmlTableCell cell, string selectId)
        {
            cell.Attributes["class"] = "ms-input";
            SPHtmlSelect select = new SPHtmlSelect();
            select.ID = selectId; //"SelectCandidate"  Or "SelectResult"
            select.Width = 143;
            select.Height = 125;
            select.Multiple = true;
            cell.Controls.Add(select); 
        }

        public void Clear()
        {
            TryCatch.Run(() =>
            {
                EnsureChildControls();
                _pickerEnabler.Clear();
            });
        }

        /// <summary>
        /// Builds the enabler, then the table, then wires them together; the enabler is added to
        /// Controls before the table, and the four ids are assigned only after the controls
        /// carrying them exist.
        /// </summary>
        protected override void CreateChildControls()
        {
            base.CreateChildControls();

            TryCatch.Run(() =>
            {
                //
                // 1. init the pickerEnabler
                //
                _pickerEnabler = new CommonGroupedItemPickerEnabler();
                // A fixed id, so every instance gets the same child id within its own naming
                // container.
                _pickerEnabler.ID = "MultiLookupPicker";
                Controls.Add(_pickerEnabler);
                
                //
                // 2. build the UI 
                //
                var layoutTable = new Common.HtmlTableEx(1, 5);
                layoutTable.Attributes["class"] = "ms-long";
                layoutTable.Border = 0;

                //select list control for candidate
                BuildSelectElement(layoutTable.Rows[0].Cells[0], "SelectCandidate");
                
                //separator
                layoutTable.Rows[0].Cells[1].Style["padding-left"] = "10px";

                //control column
                HtmlButton addBtn = new HtmlButton();
                // The Add button's caption comes from the resource string "multipages_gip_add".
                addBtn.Attributes["class"] = "ms-ButtonHeightWidth";
                addBtn.ID = "AddButton";
                addBtn.InnerText = ResourceUtility.GetResourceString("multipages_gip_add");
                layoutTable.Rows[0].Cells[2].Controls.Add(addBtn);

                layoutTable.Rows[0].Cells[2].Controls.Add(new LiteralControl("<br/>"));
                layoutTable.Rows[0].Cells[2].Controls.Add(new LiteralControl("<br/>"));

                HtmlButton removeBtn = new HtmlButton();
                removeBtn.Attributes["class"] = "ms-ButtonHeightWidth";
                removeBtn.ID = "RemoveButton";
                removeBtn.InnerText = ResourceUtility.GetResourceString("multipages_gip_remove");
                layoutTable.Rows[0].Cells[2].Controls.Add(removeBtn);

                //separator
                layoutTable.Rows[0].Cells[3].Style["padding-left"] = "10px";

                //select list control for result
                BuildSelectElement(layoutTable.Rows[0].Cells[4], "SelectResult");

                // Cell layout is 0 candidate list, 1 spacer, 2 buttons, 3 spacer, 4 result list.
                Controls.Add(layoutTable);

                //
                // 3. Set up the multipicker
                //
                _pickerEnabler.CandidateControlId = "SelectCandidate";
                // These four strings must match the IDs set on the selects and buttons above;
                // renaming one side alone leaves the enabler pointing at controls that do not
                // exist.
                _pickerEnabler.ResultControlId = "SelectResult";
                _pickerEnabler.AddButtonId = "AddButton";
                _pickerEnabler.RemoveButtonId = "RemoveButton";
            });
        }

        /// <summary>
        /// Linear scan of Choices returning the first item whose Id equals key under
        /// invariant-culture, case-insensitive comparison, so "ABC" finds an item with Id "abc"; a
        /// null or empty key, or no match, returns null.
        /// </summary>
        public CommonPickerItem FindByKey(string key)
        {
            CommonPickerItem result = null;

            TryCatch.Run(() =>
            {
                if (!string.IsNullOrEmpty(key))
                {
                    List<CommonPickerItem> choices = Choices;

                    for (int i = 0; i < choices.Count; i++)
                    {
                        CommonPickerItem item = choices[i];

                        if (key.Equals(item.Id, StringComparison.InvariantCultureIgnoreCase))
                        {
                            result = item;
                            break;
                        }
                    }
                }
            });

            return result;
        }

        /// <summary>
        /// Locates the candidate list by its id and focuses it; if the lookup returns null, nothing
        /// is focused.
        /// </summary>
        public override void Focus()
        {
            TryCatch.Run(() =>
            {
                EnsureChildControls();

                HtmlSelect candidate = (HtmlSelect)FindControl("SelectCandidate");

                if (candidate != null)
                {
                    candidate.Focus();
                }
            });
        }

        /// <summary>
        /// Builds the child controls during Init so they exist before view state and postback data
        /// are processed.
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);

            TryCatch.Run(() => EnsureChildControls());
        }

        /// <summary>
        /// Unlike the methods above, this getter is not wrapped in TryCatch.Run, so an exception
        /// here is not logged.
        /// </summary>
        public List<CommonPickerItem> Choices
        {
            get
            {
                EnsureChildControls();
                return _pickerEnabler.Choices;
            }
        }

        public IComparer<CommonPickerItem> Comparer
        {
            get
            {
                EnsureChildControls();
                return _pickerEnabler.Comparer;
            }
            set
            {
                EnsureChildControls();
                _pickerEnabler.Comparer = value;
            }
        }

        public int MinimumWidth
        {
            get
            {
                EnsureChildControls();
                return _pickerEnabler.MinimumWidth;
            }
            set
            {
                EnsureChildControls();
                _pickerEnabler.MinimumWidth = value;
            }
        }

        /// <summary>
        /// Returns whatever list the enabler holds; nothing is copied here.
        /// </summary>
        public List<string> SelectedIds
        {
            get
            {
                EnsureChildControls();
                return _pickerEnabler.SelectedIds;
            }
        }

        public string[] SelectedTokens
        {
            get
            {
                EnsureChildControls();
                return _pickerEnabler.SelectedTokens;
            }
        }
    }
}
