namespace Jaldevex.Common
{
    /// <summary>
    /// 查找文档视图模式
    /// </summary>
    public enum LookupDocumentViewMode
    {
        /// <summary>
        /// 文档和文件
        /// </summary>
        ItemsAndFolders=0,

        /// <summary>
        /// 文档和文件包含所有子级
        /// </summary>
        ItemsAndFoldersRecursively,

        /// <summary>
        /// 只显示文档
        /// </summary>
        ItemsOnly,

        /// <summary>
        /// 只显示文档包含所有子级
        /// </summary>
        ItemsOnlyRecursively,

        /// <summary>
        /// 只显示文件
        /// </summary>
        FoldersOnly,

        /// <summary>
        /// 只显示文件，包含所有子级
        /// </summary>
        FoldersOnlyRecursively
    }


}
