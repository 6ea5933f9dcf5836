using System;

namespace Jaldevex.Common
{
    /// <summary>
    /// 枚举SharePoint对象类型（类似于SPDocLibChildType）
    /// </summary>
    [Flags]
    public enum ESPObjectType
    {
        
        /// <summary>
        /// 未知类型
        /// </summary>
        Unknown = -1,

        /// <summary>
        /// Web
        /// </summary>
        SPWeb = 1,

        /// <summary>
        /// List
        /// </summary>
        SPList = 2,

        /// <summary>
        ///  Folder
        /// </summary>
        SPFolder = 4,

        /// <summary>
        /// File
        /// </summary>
        SPFile = 8,

        /// <summary>
        /// All
        /// </summary>
        ALL = SPWeb | SPList | SPFolder | SPFile,


    }


}
