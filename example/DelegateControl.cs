using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.UI;
using System.Xml.Linq;

namespace Jaldevex.Example
{
    /// <summary>
    /// The host's delegate control: holds the controls that the Control elements of the features'
    /// element manifests place under its ControlId, in their Sequence order (every feature under
    /// FEATURES is activated on start).
    /// </summary>
    public class DelegateControl : Control
    {
        private static readonly XNamespace Sp = "http://schemas.microsoft.com/sharepoint/";

        public string ControlId { get; set; }

        /// <summary>Added at Load, so that they catch up on Init and Load.</summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            List<XElement> elements = new List<XElement>();
            foreach (string featureXml in FeatureActivation.FeatureFiles())
            {
                foreach (XElement manifest in XElement.Load(featureXml).Descendants(Sp + "ElementManifest"))
                {
                    XElement manifestElements = XElement.Load(Path.Combine(Path.GetDirectoryName(featureXml), (string)manifest.Attribute("Location")));
                    elements.AddRange(manifestElements.Elements(Sp + "Control").Where(control => (string)control.Attribute("Id") == ControlId));
                }
            }
            foreach (XElement control in elements.OrderBy(control => (int)control.Attribute("Sequence")))
            {
                Controls.Add((Control)Activator.CreateInstance(Type.GetType((string)control.Attribute("ControlClass") + ", " + (string)control.Attribute("ControlAssembly"), true)));
            }
        }
    }
}
