using System;
using System.IO;
using System.Web;
using System.Xml.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace Jaldevex.Example
{
    /// <summary>
    /// Activates a feature as SharePoint does: from its Feature.xml (Scope, ReceiverAssembly,
    /// ReceiverClass), handing the receiver the feature and its parent for the scope.
    /// </summary>
    public static class FeatureActivation
    {
        /// <summary>The Feature.xml of each feature installed in the site's FEATURES folder.</summary>
        internal static string[] FeatureFiles()
        {
            return Directory.GetFiles(Path.Combine(HttpRuntime.AppDomainAppPath, "FEATURES"), "Feature.xml", SearchOption.AllDirectories);
        }

        public static void Activate(string featureXmlPath, SPSite site)
        {
            XElement feature = XElement.Load(featureXmlPath);
            string receiverClass = (string)feature.Attribute("ReceiverClass");
            if (string.IsNullOrEmpty(receiverClass))
            {
                return;
            }

            object parent;
            switch ((string)feature.Attribute("Scope"))
            {
                case "Farm": parent = SPFarm.Local; break;
                case "WebApplication": parent = site.WebApplication; break;
                case "Site": parent = site; break;
                default: parent = site.RootWeb; break;
            }

            Type receiverType = Type.GetType(receiverClass + ", " + (string)feature.Attribute("ReceiverAssembly"), true);
            SPFeatureReceiver receiver = (SPFeatureReceiver)Activator.CreateInstance(receiverType);
            receiver.FeatureActivated(new SPFeatureReceiverProperties(new SPFeature(parent)));
        }
    }
}
