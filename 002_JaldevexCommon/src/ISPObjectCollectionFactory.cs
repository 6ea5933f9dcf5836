using System;
using System.Collections.Generic;
using Microsoft.SharePoint;

namespace Jaldevex.Common
{
    /// <summary>
    /// 用来创建SPObjectCollection的接口
    /// </summary>
    public interface ISPObjectCollectionFactory
    { 

        /// <summary>
        /// 新实例
        /// </summary>
        /// <param name="siteID">本地SPSite对象ID或者Hostheader Url。</param>
        SPObjectCollection NewInstance(Guid siteID);

        /// <summary>
        /// 使用集合内容去构造一个实例。
        /// </summary>
        /// <param name="siteID">本地SPSite对象ID或者Hostheader Url。</param>
        SPObjectCollection NewInstance(IEnumerable<string> collection, Guid siteID);
        

        /// <summary>
        /// 使用指定初始容量创建一个实例
        /// </summary>
        /// <param name="capacity">指定的初始容量</param>
        /// <param name="siteID">本地SPSite对象ID</param>
        SPObjectCollection NewInstance(int capacity, Guid siteID);



    }


}
