using System;
using Microsoft.SharePoint;

namespace Jaldevex.Common
{
    public interface ISPObjectFactory
    {


        /// <summary>
        /// Rebuilds an object from a serialized string; the overloads differ only in how the owning
        /// site is given.
        /// </summary>
        SPObject Deserialize(string serializedValue);

        /// <summary>
        /// 反序列化
        /// </summary>
        /// <param name="site">当前SPSite对象</param>
        SPObject Deserialize(string serializedValue, SPSite site);


        /// <summary>
        /// 反序列化
        /// </summary>
        /// <param name="siteID">本地SPSite对象ID</param>
        SPObject Deserialize(string serializedValue, Guid siteID);
        
        /// <summary>
        /// Each overload wraps one kind of SharePoint object, matching the types in ESPObjectType.
        /// </summary>
        SPObject NewInstance(SPFile file);

        SPObject NewInstance(SPFolder folder);

        SPObject NewInstance(SPList list);
        
        
        /// <param name="web">An SPWeb object which specified a site</param>
        /// <returns>一个SPObject对象</returns>
        SPObject NewInstance(SPWeb web);

        

    }


}
