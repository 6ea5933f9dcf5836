/*
 * Implements ISPObjectFactory by passing each call straight on to SPObject. The Deserialize
 * overloads call SPObject.Deserialize with the same arguments, and each NewInstance overload calls
 * the SPObject constructor for its file, folder, list or web. The class holds no state of its own.
 */
using Microsoft.SharePoint;
using System;

namespace Jaldevex.Common
{
    public class SPObjectFactory : ISPObjectFactory
    {
        #region ISPObjectFactory Members

        public SPObject Deserialize(string serializedValue)
        {
            return SPObject.Deserialize(serializedValue);
        }

        public SPObject Deserialize(string serializedValue, SPSite site)
        {
            return SPObject.Deserialize(serializedValue, site);
        }

        public SPObject Deserialize(string serializedValue, Guid siteID)
        {
            return SPObject.Deserialize(serializedValue, siteID);
        }

        public SPObject NewInstance(SPFile file)
        {
            return new SPObject(file);
        }

        public SPObject NewInstance(SPFolder folder)
        {
            return new SPObject(folder);
        }

        public SPObject NewInstance(SPList list)
        {
            return new SPObject(list);
        }

        public SPObject NewInstance(SPWeb web)
        {
            return new SPObject(web);
        }

        #endregion
    }
}
