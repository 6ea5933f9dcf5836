/*
 * Static helpers that get and set a named attribute on an XmlNode. A missing attribute reads as
 * "", and writing null removes the attribute.
 */
using System.Collections.Generic;
using System.Xml;

namespace Jaldevex.Common
{
    public static class XMLUtility
    {
        public static string GetNodeAttribute(XmlNode xmlField, string attrName)
        {
            XmlAttribute attr = xmlField.Attributes[attrName];
            if (attr == null)
            {
                // A missing attribute and an empty one both return "", so the two cannot be told
                // apart.
                return "";
            }
            else
            {
                return attr.Value;
            }
        }

        /// <summary>
        /// The node must be an element, whose Attributes collection is non-null. A null value
        /// removes an existing attribute or does nothing. A non-null value overwrites the attribute
        /// or creates it through OwnerDocument.
        /// </summary>
        public static void SetNodeAttribute(XmlNode xmlField, string attrName, string attrValue)
        {
            XmlAttribute attr = xmlField.Attributes[attrName];
            if (attr == null)
            {
                if (attrValue != null)
                {
                    XmlAttribute newAttr = xmlField.OwnerDocument.CreateAttribute(attrName);
                    newAttr.Value = attrValue;
                    xmlField.Attributes.Append(newAttr);
                }

            }
            else
            {
                if (attrValue != null)
                {
                    attr.Value = attrValue;
                }
                else
                {
                    xmlField.Attributes.Remove(attr);
                }

            }
        }
    }
}
