/*
 * Gives named values for user account status bits. The values are combined with bitwise OR and
 * tested with AND; none of the named values share a bit.
 */
namespace Jaldevex.Common.AD
{
    /// <summary>
    /// 用户账户状态代码
    /// </summary>
    public enum UserAccountFlag
    {
        /// <summary>
        /// For example, 0x0202 holds ADS_UF_NORMAL_ACCOUNT (0x0200) and ADS_UF_ACCOUNTDISABLE
        /// (0x0002), and ANDing it with either member gives that member back.
        /// </summary>
        ADS_UF_SCRIPT = 0x0001,

        ADS_UF_ACCOUNTDISABLE = 0x0002,

        ADS_UF_HOMEDIR_REQUIRED = 0x0008,

        ADS_UF_LOCKOUT = 0x0010,

        ADS_UF_PASSWD_NOTREQD = 0x0020,

        ADS_UF_PASSWD_CANT_CHANGE = 0x0040,

        ADS_UF_ENCRYPTED_TEXT_PASSWORD_ALLOWED = 0x0080,

        ADS_UF_TEMP_DUPLICATE_ACCOUNT = 0x0100,

        ADS_UF_NORMAL_ACCOUNT = 0x0200,

        ADS_UF_INTERDOMAIN_TRUST_ACCOUNT = 0x0800,

        ADS_UF_WORKSTATION_TRUST_ACCOUNT = 0x1000,

        ADS_UF_SERVER_TRUST_ACCOUNT = 0x2000,

        ADS_UF_DONT_EXPIRE_PASSWD = 0x10000,

        ADS_UF_MNS_LOGON_ACCOUNT = 0x20000,

        ADS_UF_SMARTCARD_REQUIRED = 0x40000,

        ADS_UF_TRUSTED_FOR_DELEGATION = 0x80000,

        ADS_UF_NOT_DELEGATED = 0x100000,

        ADS_UF_USE_DES_KEY_ONLY = 0x200000,

        ADS_UF_DONT_REQUIRE_PREAUTH = 0x400000,


        ADS_UF_PASSWORD_EXPIRED = 0x800000,

        ADS_UF_TRUSTED_TO_AUTHENTICATE_FOR_DELEGATION = 0x1000000 
    }


}
