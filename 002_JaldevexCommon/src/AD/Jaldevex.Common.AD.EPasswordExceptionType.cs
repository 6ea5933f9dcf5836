namespace Jaldevex.Common.AD
{
    /// <summary>
    /// 说明密码过期类型
    /// </summary>
    public enum EPasswordExceptionType
    {
        /// <summary>
        /// 未知
        /// </summary>
        Unspecified=0,

        /// <summary>
        /// 密码错误
        /// </summary>
        IncorrectPassword=1,

        /// <summary>
        /// 密码不符合策略
        /// </summary>
        DoesNotMeetPolicy
    }
}
