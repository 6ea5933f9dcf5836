namespace Jaldevex.Common
{
    /// <summary>
    /// 数据库模式
    /// </summary>
    public enum DatabaseMode
    {
        /// <summary>
        /// 只读
        /// </summary>
        ReadOnly = 0,

        /// <summary>
        /// 允许编辑
        /// </summary>
        AllowEditing = 1
    }

}
