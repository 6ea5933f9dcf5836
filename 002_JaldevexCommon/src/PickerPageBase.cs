/*
 * Base for a dialog page that lets the user choose SharePoint objects from a BrowseTreeView and
 * hands them back to the window that opened it. On the first load, Page_Load copies request
 * parameters into the tree and into properties backed by ViewState. On a postback from the OK
 * button, okButton_Click gathers the checked nodes. OnPreRender then serializes the choice into a
 * JavaScript array, puts it into a doCallBack function and registers that as a startup script. The
 * script returns the value through setModalDialogReturnValue and closes the window. Derived pages
 * supply the tree through BrowseTreeViewControl.
 */
using System;
using System.Web;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

namespace Jaldevex.Common {
    public abstract class PickerPageBase : UnsecuredLayoutsPageBase {

        #region Overridable protected members

        protected abstract BrowseTreeView BrowseTreeViewControl { get; }

        #region Events handlers

        private void okButton_Click(Object sender, EventArgs e) {
            // Runs during postback event handling, before OnPreRender, which reads both fields;
            // neither field is kept in ViewState, so both hold only for this request.
            _coosedDocs = new SPObjectCollection(BrowseTreeViewControl.GetSelectedNodes(), SPSiteID);
            _multiSelectCompleted = true;
        }

        #endregion

        #region Overriden methods
        protected override void OnPreRender(EventArgs e) {
            base.OnPreRender(e);
            PickerBase.RegisterScriptResource(this);
            //Init "Ok" click handler
            Button btn = (Master as DialogMaster).OkButton;
            // The doubled braces in the script are literal braces for String.Format, which leaves
            // {0} as the only slot; it is filled with the chosen objects further down.
            string returnStr = CALL_BACK_SCRIPT;
            //If we need only single value            
            if (BrowseTreeViewControl.SelectedNode != null) {
                // The node value is rebuilt into an object and added only if it is valid, so an
                // invalid node gives an empty array. The OK button then calls doCallBack on the
                // client without posting back.
                _coosedDocs = new SPObjectCollection(SPSiteID);
                using (SPObject tmpObj = SPObject.Deserialize(BrowseTreeViewControl.SelectedNode.Value, SPSiteID)) {
                    if (tmpObj.IsValide) _coosedDocs.Add(tmpObj.Serialize());
                }

                btn.Attributes["onclick"] = "doCallBack(); return false;";
            } else if (_multiSelectCompleted) {
                // After the OK postback in multi-select mode, the script also calls doCallBack
                // itself, so the dialog returns its value and closes as soon as the page loads.
                returnStr += " doCallBack();";
            } else {
                // With nothing chosen yet, no script is registered; in single mode OK just closes
                // the window, while in multi mode it keeps its postback.
                if (!BrowseTreeViewControl.Multiselection)
                    btn.Attributes["onclick"] = "window.close(); return false;";
                return;
            }

            returnStr = String.Format(returnStr, _coosedDocs.ToJavaScriptArrayString());
            Common.WebResourceManager.RegisterStartupScript(this, typeof(PickerPageBase), "docallback", returnStr);
        }
        #endregion
        #endregion

        #region Event handlers
        protected void Page_Load(object sender, EventArgs e) {
            (Master as DialogMaster).OkButton.Click += okButton_Click;

            // Request parameters are read only on the first load; later postbacks rely on the
            // tree's own state and on the ViewState properties.
            if (!IsPostBack) {
                DialogType = 0;//Devault dialogType             
                string paramValue = Request.Params[SERVER_CONTROL_NAME__PARAM_NAME];
                //If it's first load - get prarameters from url
                if (!String.IsNullOrEmpty(paramValue)) {
                    DocPickerServerCrlName = paramValue;
                    //Init siteID
                    paramValue = Request.Params[SITE_ID__PARAM_NAME];
                    if (!String.IsNullOrEmpty(paramValue)) {
                        // Each empty catch keeps the default when a parameter does not parse, such
                        // as a site id that is not a GUID or a filter that is not a number.
                        try {
                            SPSiteID = new Guid(paramValue);
                            BrowseTreeViewControl.SPSiteID = SPSiteID;
                        } catch { }
                    }
                    //Init rootDoc
                    paramValue = Request.Params[ROOT_DOC__PARAM_NAME];
                    if (!String.IsNullOrEmpty(paramValue)) {
                        BrowseTreeViewControl.RootNodeValue = paramValue;
                    }
                    //Init allowChoose                    
                    paramValue = Request.Params[ALLOW_CHOOSE__PARAM_NAME];
                    if (!String.IsNullOrEmpty(paramValue)) {
                        try {
                            Int32 allowChoose = Convert.ToInt32(paramValue);
                            BrowseTreeViewControl.CheckBoxes = (ESPObjectType)allowChoose;
                        } catch { }
                    }
                    //Init choosedDocs
                    String choosedDocsParamName = String.Empty;
                    // A posted request carries the chosen documents as a form field named with the
                    // calling control's name and a $ separator, while a GET request carries the
                    // plain parameter name.
                    if (Request.HttpMethod == "POST")
                        choosedDocsParamName = DocPickerServerCrlName + "$" + CHOOSED_DOCS__PARAM_NAME;
                    else
                        choosedDocsParamName = CHOOSED_DOCS__PARAM_NAME;


                    paramValue = Request.Params[choosedDocsParamName];
                    if (!String.IsNullOrEmpty(paramValue)) {
                        // The collection is bound to SPSiteID, which must already be set from
                        // siteID above, so the order of these reads matters.
                        SPObjectCollection coosedDocs = new SPObjectCollection(SPSiteID);
                        coosedDocs.Deserialize(paramValue);
                        BrowseTreeViewControl.SelectedNodes = coosedDocs;
                    }

                    //Init allowMultiSelection
                    paramValue = Request.Params[ALLOW_MULTI_VALUES__PARAM_NAME];
                    if (!String.IsNullOrEmpty(paramValue)) {
                        try {
                            BrowseTreeViewControl.Multiselection = Convert.ToBoolean(paramValue);
                        } catch { }
                    }

                    //Filter - какие документы отображать
                    paramValue = Request.Params[FILTER__PARAM_NAME];
                    if (!String.IsNullOrEmpty(paramValue)) {
                        try {
                            Int32 filter = Convert.ToInt32(paramValue);
                            BrowseTreeViewControl.Filter = (ESPObjectType)filter;
                        } catch { }
                    }

                    //Dialog type
                    paramValue = Request.Params[DIALOG_TYPE__PARAM_NAME];
                    if (!String.IsNullOrEmpty(paramValue)) {
                        try {
                            DialogType = Convert.ToInt32(paramValue);
                        } catch { }

                    }

                }

                //Always display lists
                BrowseTreeViewControl.ListFilter.Add(SPBaseType.DocumentLibrary);
            }
        }

        #endregion

        #region Properties
        /// <summary>
        /// Kept in ViewState, since the query parameters are read only on the first load.
        /// </summary>
        protected int DialogType {
            get {
                Object val = ViewState["DialogType"];
                if (val != null)
                    return (int)val;

                // 0 both when unset and as the value written on every first load.
                return 0;
            }
            set { ViewState["DialogType"] = value; }
        }

        private String DocPickerServerCrlName {
            get {
                String val = (String)ViewState["DocPickerServerCrlName"];
                if (val != null)
                    return val;

                return String.Empty;
            }
            set { ViewState["DocPickerServerCrlName"] = value; }
        }

        public Guid SPSiteID {
            get {
                Object val = ViewState["SPSiteID"];
                // A stored empty GUID counts as unset, so both a missing siteID parameter and one
                // that does not parse fall back to the current context's site.
                if (val != null && (Guid)val != Guid.Empty)
                    return (Guid)val;

                return SPContext.Current.Site.ID;
            }
            set { ViewState["SPSiteID"] = value; }
        }
        #endregion

        #region Constants
        /// <summary>
        /// Request parameter names read in Page_Load.
        /// </summary>
        private const String ALLOW_CHOOSE__PARAM_NAME = "alwChs";
        private const String ALLOW_MULTI_VALUES__PARAM_NAME = "mltVal";
        private const String CHOOSED_DOCS__PARAM_NAME = "chsdDocs";
        private const String DIALOG_TYPE__PARAM_NAME = "dlgType";
        private const String FILTER__PARAM_NAME = "fltr";
        private const String ROOT_DOC__PARAM_NAME = "rootDoc";
        private const String SERVER_CONTROL_NAME__PARAM_NAME = "srvCntrl";
        private const String SITE_ID__PARAM_NAME = "siteID";
        //this string neead for send argument value to parent window
        private const String CALL_BACK_SCRIPT = @"
function doCallBack() {{
    returnValue = {0};
    var wnd = window; 
    setModalDialogReturnValue(wnd, returnValue); 
    window.close(); 
}}";
        #endregion

        #region Private fields

        private SPObjectCollection _coosedDocs;
        private bool _multiSelectCompleted;
        #endregion


    }
}
