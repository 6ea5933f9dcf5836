using Microsoft.SharePoint;


namespace Jaldevex.Common
{
    /// <summary>
    /// Email存储
    /// </summary>
    public interface IEmailStore
    {
        /// <summary>
        /// 是否存储邮件附件
        /// </summary>
        bool StoreEmailAttachment { get; set; }

        /// <summary>
        /// 邮件密送（支持内部成员转换）
        /// </summary>
        string StoreEmailBccColumn { get; set; }

        /// <summary>
        /// 邮件正文
        /// </summary>
        string StoreEmailBodyColumn { get; set; }

        /// <summary>
        /// 邮件抄送（支持内部成员转换）
        /// </summary>
        string StoreEmailCcColumn { get; set; }

        /// <summary>
        /// 存储Email的目标内容类型ID
        /// </summary>
        string StoreEmailContentTypeID { get; set; }

        /// <summary>
        /// 目标邮件库ID
        /// </summary>
        string StoreEmailListID { get; set; }

        /// <summary>
        /// 目标邮件库路径
        /// </summary>
        string StoreEmailListUrl { get; set; }

        /// <summary>
        /// 邮件主题
        /// </summary>
        string StoreEmailSubjectColumn { get; set; }

        /// <summary>
        /// 目标邮件主接收者（支持内部成员转换）
        /// </summary>
        string StoreEmailToColumn { get; set; }

        /// <summary>
        /// 目标SPWeb的ID
        /// </summary>
        string StoreEmailWebID { get; set; }

        /// <summary>
        /// SPWeb的路径
        /// </summary>
        string StoreEmailWebUrl { get; set; }


    }

}
