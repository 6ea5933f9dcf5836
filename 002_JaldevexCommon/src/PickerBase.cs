using System;
using System.Web.UI;
using System.Web.UI.WebControls;

using SPObjectCollection = Jaldevex.Common.SPObjectCollection;

[assembly: WebResource("Jaldevex.SharePoint.Common.Controls.UrlPicker.Script.pickerbase.js", "text/javascript")]

namespace Jaldevex.Common
{
    /// <summary>
    /// PickerBase is parent class of all picker classes.
    /// </summary>
    public abstract class PickerBase : System.Web.UI.WebControls.WebControl, System.Web.UI.IPostBackDataHandler
    {
        #region private memebers

        /// <summary>
        /// Data to be controlled by picker class.
        /// </summary> 
        private SPObjectCollection _items = null;

        /// <summary>
        /// The index of Data-Changed event in the event list.
        /// </summary>        
        private object _itemsChangeEventKey;

        /// <summary>
        /// SPObjectCollectionFactory instance.
        /// </summary>
        private ISPObjectCollectionFactory _objectCollectionFactory;

        #endregion

        #region Events

        /// <summary>
        /// Occurs when the value of the Data selected.
        /// </summary>
        public event EventHandler ItemsChange
        {
            add
            {
                this.Events.AddHandler(this._itemsChangeEventKey, value);
            }

            remove
            {
                this.Events.RemoveHandler(this._itemsChangeEventKey, value);
            }
        }
        #endregion

        #region Methods

        /// <summary>
        /// Constructor.
        /// </summary>
        public PickerBase():
            base(HtmlTextWriterTag.Input)
        {
            // Each instance has its own key object, so handlers are stored per control in its
            // Events list.
            this._itemsChangeEventKey = new object();
            // The control renders as a hidden input whose value carries the serialized selection
            // between client and server.
            this.Attributes.Add("type", "hidden");
        }

        #region IPostBackDataHandler Members

        /// <summary>
        /// Returns whether a posted change was raised for all the control.
        /// </summary>
        /// <param name="postDataKey">The key identifier of this instance.</param>
        /// <param name="postCollection">The collection of all incoming name values.</param>
        /// <returns>True if the value of the server control has changed after posting back; otherwise false.</returns>
        public virtual bool LoadPostData(string postDataKey, System.Collections.Specialized.NameValueCollection postCollection)
        {
            // Reads by UniqueID, which matches the name attribute set in OnLoad, rather than by
            // postDataKey.
            string postValue = postCollection[this.UniqueID];
            SPObjectCollection postedValue = this.ObjectCollectionFactory.NewInstance(Microsoft.SharePoint.SPContext.Current.Site.ID);
            postedValue.Deserialize(postValue);

            bool changed = false;

            // A change is reported when the counts differ or a posted item is missing from the
            // current data; with equal counts and only reordering, no change is raised.
            if (Data.Count != postedValue.Count)
            {
                changed = true;
            }
            else
            {
                foreach (string item in postedValue)
                {
                    if (!Data.Contains(item))
                    {
                        changed = true;
                        break;
                    }
                }
            }

            // Storing the posted collection through the setter also writes it to view state, so
            // the next postback compares against this value.
            Data = postedValue;
            return changed;
        }

        /// <summary>
        /// Raises the change events. Implements IPostBackDataHandler.RaisePostDataChangedEvent
        /// </summary>
        public void RaisePostDataChangedEvent()
        {
            this.OnItemsChange(new EventArgs());
        }

        #endregion

        /// <summary>
        /// Raises the data changed event. 
        /// </summary>
        /// <param name="args">The event arguments.</param>
        protected virtual void OnItemsChange(EventArgs args)
        {
            Delegate handler = this.Events[this._itemsChangeEventKey];

            if (handler != null)
            {
                // DynamicInvoke works on the combined delegate, so every handler added through
                // ItemsChange receives this control and the arguments.
                handler.DynamicInvoke(new object[] { this, args });
            }
        }

        /// <summary>
        /// OnLoad event override.
        /// </summary>
        /// <param name="e">The event arguments.</param>        
        protected override void OnLoad(EventArgs e)
        {
            // Add name attribute for JS to find this control.
            this.Attributes.Add("name", this.UniqueID);
            // The name attribute must be set before rendering, or the browser would not post the
            // value under the key LoadPostData reads.
            base.OnLoad(e);
        }

        /// <summary>
        /// OnPreRender override.
        /// </summary>
        /// <param name="e">The event arguments.</param>
        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            RegisterScriptResource(this);
        }

        /// <summary>
        /// Register script resource.
        /// </summary>
        /// <param name="control">The control which the script will be applied.</param>
        public static void RegisterScriptResource(Control control)
        {
            Jaldevex.Common.Common.WebResourceManager.RegisterScriptResource(control,
                typeof(PickerBase), "Jaldevex.SharePoint.Common.Controls.UrlPicker.Script.pickerbase.js");
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets or sets the allow SPObject type which can be chosen by picker.
        /// </summary>
        public ESPObjectType AllowChoose
        {
            get
            {
                if (this.ViewState["AllowChoose"] != null)
                    return (ESPObjectType)(this.ViewState["AllowChoose"]);
                else
                    return ESPObjectType.SPFile;
            }
            set
            {
                this.ViewState["AllowChoose"] = value;
            }
        }

        /// <summary>
        /// Data of the control.
        /// </summary>
        protected SPObjectCollection Data
        {
            get
            {
                if (this._items == null)
                {
                    // Get the value from post back.
                    var strSlctDoc = (string)this.ViewState["SlctDoc"];
                    // With no saved selection, a new empty collection for the current site is
                    // created instead.
                    if (strSlctDoc != null && strSlctDoc.Length > 0)
                    {
                        this._items = this.ObjectCollectionFactory.NewInstance(Microsoft.SharePoint.SPContext.Current.Site.ID);
                        this._items.Deserialize(strSlctDoc);
                    }
                    else
                    {
                        this._items = this.ObjectCollectionFactory.NewInstance(Microsoft.SharePoint.SPContext.Current.Site.ID);
                    }
                }

                return this._items;
            }
            set
            {
                this._items = value;
                // Keeps the cached collection and its serialized view-state copy in step; null
                // clears both.
                if (value != null)
                    this.ViewState["SlctDoc"] = value.Serialize();
                else
                    this.ViewState["SlctDoc"] = null;
            }
        }

        /// <summary>
        /// Gets or sets the url of the dialog page.
        /// </summary>
        public string DialogUrl
        {
            get
            {
                // Get the value from view state.
                if (this.ViewState["DlgUrl"] != null)
                    return (string)this.ViewState["DlgUrl"];
                else
                    return string.Empty;
            }
            set
            {
                this.ViewState["DlgUrl"] = value;
            }
        }

        /// <summary>
        /// Gets or sets the Filter property.
        /// </summary>
        public ESPObjectType Filter
        {
            get
            {
                if (this.ViewState["Filter"] != null)
                    return (ESPObjectType)(this.ViewState["Filter"]);
                else
                    return ESPObjectType.ALL;
            }
            set
            {
                this.ViewState["Filter"] = value;
            }
        }

        /// <summary>
        /// Gets the SPObjectCollectionFactory of current context.
        /// </summary>
        protected virtual ISPObjectCollectionFactory ObjectCollectionFactory
        {
            get
            {
                if (this._objectCollectionFactory == null)
                {
                    // Created lazily, and subclasses can override the property to supply a
                    // different factory.
                    this._objectCollectionFactory = new SPObjectCollectionFactory();
                }
                return this._objectCollectionFactory;
            }
        }
        #endregion
    }
}
