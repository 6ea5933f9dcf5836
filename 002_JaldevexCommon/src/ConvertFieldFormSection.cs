/*
 * Adds a collapsible, initially collapsed SharePoint input form section that hosts the column
 * converter, and builds it only when the helper has a list. Two nested templates chain the page's
 * form templates. The section template loads an input form control titled from the helper, and
 * that control's template adds a FieldConverter that shares the same helper.
 */
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;

namespace Jaldevex.Common
{
    public class ConvertFieldFormSection : WebControl
    {
        private class ConvertInputControlTemplate : ITemplate
        {
            private ConvertFieldHelper _helper;

            public ConvertInputControlTemplate(ConvertFieldHelper helper)
            {
                _helper = helper;
            }

            public void InstantiateIn(Control container)
            {
                TryCatch.Run(delegate
                    {
                        // The converter gets the shared helper, so its mode and texts come from
                        // the same ConvertFieldHelper as the section titles.
                        FieldConverter fieldConverter = new FieldConverter(_helper) { ID = "FiledConverter" };
                        container.Controls.Add(fieldConverter);
                    });
            }
        }

        private class InputSectionTemplate : ITemplate
        {
            private ConvertFieldHelper _helper;
            private Page _page;

            public InputSectionTemplate(Page page, ConvertFieldHelper helper)
            {
                _page = page;
                _helper = helper;
            }

            public void InstantiateIn(Control container)
            {
                TryCatch.Run(delegate
                    {
                        InputFormControl input = _page.LoadControl("~/_controltemplates/inputformcontrol.ascx") as InputFormControl;
                        input.LabelText = _helper.Convert_FormControlTitle;
                        input.Template_Control = new ConvertInputControlTemplate(_helper);
                        container.Controls.Add(input);
                    });
            }
        }

        private ConvertFieldHelper _helper;

        public ConvertFieldFormSection(ConvertFieldHelper helper)
            : base()
        {
            _helper = helper;
        }

        protected override void OnInit(System.EventArgs e)
        {
            base.OnInit(e);

            TryCatch.Run(delegate {
                // Visible is read through the override below, so the helper's List must be set
                // before OnInit runs or no section is built.
                if (this.Visible)
                {
                    InputFormSection section = this.Page.LoadControl("~/_controltemplates/inputformsection.ascx") as InputFormSection;
                    section.Title = _helper.Convert_FormSectionTitle;
                    section.Description = _helper.Convert_FormSectionDescription;
                    section.Template_InputFormControls = new InputSectionTemplate(this.Page, _helper);
                    section.Collapsible = true;
                    section.Collapsed = true;
                    this.Controls.Add(section);
                }
            });
        }

        protected override void Render(HtmlTextWriter writer)
        {
            // Only the children are rendered, so no outer tag of this WebControl appears around
            // the section.
            RenderChildren(writer);
        }

        public override bool Visible
        {
            get
            {
                // A helper without a list makes the control invisible, whatever value was assigned
                // to Visible.
                return base.Visible && (null != _helper.List);
            }

            set
            {
                base.Visible = value;
            }
        }
    }
}
