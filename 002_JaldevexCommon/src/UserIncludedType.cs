using Microsoft.SharePoint;

namespace Jaldevex.Common
{
    /// <summary>
    /// 用户包含类型
    /// </summary>
    public enum UserIncludedType
    {
        /// <summary>
        /// 不包含
        /// </summary>
        None = 0,
        /// <summary>
        /// 存储在目标组
        /// </summary>
        InGroup = 1,
        
        /// <summary>
        /// 存储在目标用户
        /// </summary>
        AsUser = 2
    }

}
