/*
 * Replaces the items of the multiple lookup picker with rows from the field's own DataSource, so
 * the choices follow whatever filtering that data view applies. UpdatePicker runs after the child
 * controls are built and again whenever Value is set. Each time, it clears the picker and adds
 * every row that has text. It then marks as selected those current ItemIds that were found among
 * the rows.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Web.UI.WebControls;

namespace Jaldevex.Common
{
    public class CommonMultipleLookupFieldControl : MultipleLookupField
    {
        protected override void CreateChildControls()
        {
            base.CreateChildControls();
            TryCatch.Run(UpdatePicker);
        }

        protected virtual void OwnRender(System.Web.UI.HtmlTextWriter writer)
        {
            base.Render(writer);
        }

        /// <summary>
        /// Requires Field to be a CommonLookupField, since the cast throws for any other field
        /// type. A null data source or a missing picker control leaves the default picker as it is.
        /// </summary>
        protected virtual void UpdatePicker()
        {
            //if data got filtered, show filtered data
            //most important, it also fixed a bug show the original lookup list when edit the
            //Site Column Settings
            var lookupField = (CommonLookupField)this.Field;
            var dv = lookupField.DataSource;
            if (dv != null)
            {
                var picker = this.TemplateContainer.FindControl("MultiLookupPicker") as GroupedItemPicker;               

                if (picker != null)
                {

                    picker.Clear();

                    var foundItemIDsToEnsureVisable = new Dictionary<int, string>(this.ItemIds.Count);

                    foreach (System.Data.DataRowView item in dv)
                    { // note that list might be returned ordered in the order of lookup informaiton, - i.e. might not be sorted alphabetically

                        // Each row needs an integer ValueField and a string TextField; rows with
                        // empty text are neither listed nor selectable.
                        int itemId = (int)item["ValueField"];

                        string idText = itemId.ToString(CultureInfo.InvariantCulture);
                        string val = (string)item["TextField"];

                        if (!string.IsNullOrEmpty(val))
                        {
                            if (lookupField.PrependId)
                            {
                                val = SPResource.GetString("PrependIdFormat", new object[] { idText, val });
                            }



                            picker.AddItem(idText, val, " ", " ");//set depth to a space to avoid treeview javascript issue

                            if (this.ItemIds.Contains(itemId))
                            {
                                foundItemIDsToEnsureVisable[itemId] = val;
                            }
                        }
                    }

                    // Walks ItemIds rather than the dictionary, so selected entries appear in the
                    // value's order; an id missing from the data view is left out of the
                    // selection.
                    for (int i = 0; i < this.ItemIds.Count; i++)
                    {


                        var itemId = this.ItemIds[i];

                        if (foundItemIDsToEnsureVisable.ContainsKey(itemId))
                        {
                            picker.AddSelectedItem(itemId.ToString(CultureInfo.InvariantCulture), foundItemIDsToEnsureVisable[itemId]);
                        }
                    }


                }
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
                // Setting the value runs UpdatePicker again, outside TryCatch.Run, so the
                // selection follows the new ItemIds.
                base.Value = value;
                UpdatePicker();
            }
        }

    }

}
