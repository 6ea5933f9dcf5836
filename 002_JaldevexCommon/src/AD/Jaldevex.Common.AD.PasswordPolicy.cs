using Microsoft.SharePoint;

namespace Jaldevex.Common.AD
{
    /// <summary>
    /// 密码规则
    /// </summary>
    public enum PasswordPolicy
    {
        /// <summary>
        /// 锁定管理员
        /// </summary>
        DOMAIN_LOCKOUT_ADMINS = 0x00000008,

        /// <summary>
        /// 密码使用复杂性规则
        /// </summary>
        DOMAIN_PASSWORD_COMPLEX = 0x00000001,

        /// <summary>
        /// 不允许匿名改变密码
        /// </summary>
        DOMAIN_PASSWORD_NO_ANON_CHANGE = 0x00000002,

        /// <summary>
        /// 不允许修改
        /// </summary>
        DOMAIN_PASSWORD_NO_CLEAR_CHANGE = 0x00000004,

        /// <summary>
        /// 用户可修改明文密码
        /// </summary>
        DOMAIN_PASSWORD_STORE_CLEARTEXT = 0x00000010,

        /// <summary>
        /// 拒绝密码修改
        /// </summary>
        DOMAIN_REFUSE_PASSWORD_CHANGE = 0x00000020
    }


}
