/*
 * Renders the convert control as a div holding a one-row table. When the helper has no field, the
 * row holds a drop-down of the list columns the helper says can be converted, plus a
 * confirm-guarded button that converts the chosen column to a Jaldevex column. When the helper has
 * a field, the row holds only the button, which converts that field to a custom column. Child
 * controls are built before Load so the button exists when its click is raised on postback, and
 * PreRender sets whether the button is enabled.
 */
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;

namespace Jaldevex.Common
{
    internal class FieldConverter : WebControl
    {
        #region Data Memeber

        private Button _btnConvert;
        private DropDownList _columns;
        private ConvertFieldHelper _params;
        private HtmlTable _table;

        #endregion Data Memeber

        #region Constructor

        public FieldConverter(ConvertFieldHelper convertParams)
        {
            _params = convertParams;
        }

        #endregion Constructor

        #region Functions

        /// <summary>
        /// Each new cell carries the ms-authoringcontrols class and is appended to the given row.
        /// </summary>
        private HtmlTableCell AddCell(HtmlTableRow row)
        {
            HtmlTableCell cell = new HtmlTableCell();
            cell.Attributes["class"] = "ms-authoringcontrols";
            row.Cells.Add(cell);
            return cell;
        }
        private HtmlTableCell AddRowWithCell()
        {
            HtmlTableRow row = new HtmlTableRow();
            _table.Rows.Add(row);
            return AddCell(row);
        }

        private void BtnConvert_Click(object sender, System.EventArgs e)
        {
            TryCatch.Run(delegate {
                if (IsNewField)
                {
                    // Index 0 is the prompt item, so conversion runs only for a real column; a
                    // column no longer found by internal name is skipped.
                    if (0 < _columns.SelectedIndex)
                    {
                        string internalNameOfField = _columns.SelectedValue;
                        SPField field = Utility.GetFieldByInternalName(_params.List.Fields, internalNameOfField);

                        if (field != null)
                        {
                            _params.ConvertToJaldevexColumn(field);
                        }
                    }
                }
                else
                {
                    _params.ConvertToCustomColumn(_params.Field);
                }
            });
        }

        #endregion Functions

        #region Override Functions

        protected override void CreateChildControls()
        {
            base.CreateChildControls();

            TryCatch.Run(delegate
            {
                _table = new HtmlTable();
                _table.ID = ID + "_tbl";
                _table.Attributes["class"] = "ms-authoringcontrols";
                _table.CellPadding = 1;
                _table.CellSpacing = 1;

                if (IsNewField)
                {
                    HtmlTableCell cell = AddRowWithCell();

                    _columns = new DropDownList();
                    _columns.CssClass = "ms-input";
                    // The prompt text becomes both the text and the value of item 0.
                    _columns.Items.Add(_params.Convert_ListColumns_SelectColumn);

                    Utility.GoToAllFields(_params.List.Fields,
                        delegate(SPField field)
                            {
                                // Only fields the helper accepts are listed, shown by title with
                                // the internal name as the value.
                                if (field != null && _params.CanFieldBeConvertedToJaldevexColumn(field))
                                {
                                    ListItem item = new ListItem(field.Title, field.InternalName);
                                    _columns.Items.Add(item);
                                }
                            }
                        );

                    cell.Controls.Add(_columns);
                }

                // In new-field mode the button joins the drop-down's row; otherwise it gets a row
                // of its own.
                HtmlTableCell cellBtn = IsNewField ? AddCell(_table.Rows[0]) : AddRowWithCell();

                _btnConvert = new Button();
                _btnConvert.ID = "BtnConvert";
                _btnConvert.Text = _params.Convert_ButtonText;
                // No validation runs on click, so invalid inputs elsewhere on the page do not
                // block the conversion.
                _btnConvert.CausesValidation = false;
                _btnConvert.CssClass = "ms-ButtonHeightWidth2";
                _btnConvert.Click += new System.EventHandler(BtnConvert_Click);
                // The confirm returns false on cancel, which stops the postback. The message is
                // encoded as a script string, so a quote in it stays text.
                _btnConvert.Attributes["onclick"] = string.Format("return confirm('{0}')", SPHttpUtility.EcmaScriptStringLiteralEncode(_params.Convert_ConfirmMessage));
                cellBtn.Controls.Add(_btnConvert);

                Controls.Add(_table);
            });
        }

        protected override void OnLoad(System.EventArgs e)
        {
            // Children are built during Load, so the button and drop-down already exist when
            // postback events are raised after Load.
            this.EnsureChildControls();

            base.OnLoad(e);
        }

        protected override void OnPreRender(System.EventArgs e)
        {
            base.OnPreRender(e);

            TryCatch.Run(delegate
            {
                // The drop-down exists only when there is no field, so the state handling and
                // script are applied only in that mode.
                if (null == _params.Field)
                {
                    // Server-side initial state; the onchange script below keeps it in step in the
                    // browser, and both treat index 0 as "no choice". An enabled button has no
                    // disabled attribute at all, since even an empty one disables it.
                    if (0 < _columns.SelectedIndex)
                    {
                        _btnConvert.Attributes.Remove("disabled");
                    }
                    else
                    {
                        _btnConvert.Attributes["disabled"] = "disabled";
                    }

                    // ClientID is the button's rendered id, so the script finds it even after
                    // naming containers prefix its ID.
                    _columns.Attributes["onchange"] = string.Format(
                        "document.getElementById('{0}').disabled = ( 0 < this.selectedIndex ) ? '' : 'disabled';",
                        _btnConvert.ClientID);
                }
            });
        }

        #endregion Override Functions

        #region Properties

        private bool IsNewField
        {
            get
            {
                return (null == _params.Field);
            }
        }

        protected override System.Web.UI.HtmlTextWriterTag TagKey
        {
            get
            {
                // Renders as a div rather than the WebControl default span.
                return HtmlTextWriterTag.Div;
            }
        }

        #endregion Properties
    }
}
