// Stand-in for SharePoint 2010's SOAP XML helper (Microsoft.SharePoint.SoapServer.SoapXml): not
// SharePoint, only what this project calls.
using System;

namespace Microsoft.SharePoint.SoapServer.SoapXml
{
    public class SoapXmlElement
    {
        public SoapXmlElement(string outerXml) { OuterXml = outerXml; }
        public string OuterXml { get; private set; }
    }
}
