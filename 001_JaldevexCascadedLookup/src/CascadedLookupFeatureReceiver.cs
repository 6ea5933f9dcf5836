using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Jaldevex.Common;
using System.Web.UI;
using System.Web.Configuration;
using System.Web.UI.WebControls.WebParts;
using System.Web.Handlers;

namespace Jaldevex.CascadedLookup
{
    /// <summary>
    /// Feature receiver of CascadedLookup 
    /// </summary>
    public sealed class CascadedLookupFeatureReceiver : SPFeatureReceiver
    {
        /// <summary>
        /// Fired upon Feature Activation.
        /// </summary>
        /// <param name="properties">
        /// An SPFeatureReciverProperties object that represents the properites of the Feature.
        /// </param>
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            Utility.WebConfig.EnsureAddScriptHandlers(GetCurrentWebApplication(properties), typeof(ScriptResourceHandler));
        }

        /// <summary>
        /// Fired when the Feature is being Deactivated.
        /// </summary>
        /// <param name="properties">
        /// An SPFeatureReciverProperties object that represents the properites of the Feature.
        /// </param>
        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {

        }

        /// <summary>
        /// Fired after the Feature is Installed.
        /// </summary>
        /// <param name="properties">
        /// An SPFeatureReciverProperties object that represents the properites of the Feature.
        /// </param>
        public override void FeatureInstalled(SPFeatureReceiverProperties properties)
        {

        }

        /// <summary>
        /// Fired when a feature is uninstalling. This method is not intended to be called directly.
        /// </summary>
        /// <param name="properties">
        /// An SPFeatureReciverProperties object that represents the properites of the Feature.
        /// </param>
        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
        }

        /// <summary>
        /// Gets the curent web application.
        /// </summary>
        /// <param name="properties">The properties.</param>
        /// <returns></returns>
        private SPWebApplication GetCurrentWebApplication(SPFeatureReceiverProperties properties)
        {
            //Extract the web application from the feature being activated
            SPSite site = properties.Feature.Parent as SPSite;
            return site.WebApplication;
        }
    }
}
