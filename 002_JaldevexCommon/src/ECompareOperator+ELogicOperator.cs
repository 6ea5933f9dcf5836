namespace Jaldevex.Common
{
    /// <summary>
    /// 逻辑运算符
    /// </summary>
    public enum ELogicOperator
    {
        /// <summary>
        /// 或
        /// </summary>
        Or = 0,

        /// <summary>
        /// 与
        /// </summary>
        And = 1
    }

    /// <summary>
    /// 比较运算符
    /// </summary>
    public enum ECompareOperator
    {
        /// <summary>
        /// 等于
        /// </summary>
        Equal = 0,       

        /// <summary>
        ///  不等于
        /// </summary>
        NotEqual = 1,
        

        /// <summary>
        /// 大于
        /// </summary>
        Greater = 2,

        /// <summary>
        /// 小于
        /// </summary>
        Less = 3,

        /// <summary>
        /// 大于或等于
        /// </summary>
        GreaterOrEqual = 4,

        /// <summary>
        /// 小于或等于
        /// </summary>
        LessOrEqual = 5,       

        /// <summary>
        /// 起始于
        /// </summary>
        BeginsWith = 6,

        /// <summary>
        /// 包含
        /// </summary>
        Contains = 7
    }



}
