/*
 * Holds the settings that say where sent e-mails are archived in a SharePoint list, and writes one
 * list item per message. The static SaveEmail overloads take either a MailMessage or its parts.
 * Under elevated privileges they resolve the target web through OpenWeb and the list through
 * GetList, fill the configured columns through SaveColumnValue and can copy attachments. Copy,
 * CopyFrom and CopyTo move all eleven settings between IEmailStore instances, and
 * ResetEmailStoreValues sets them back to empty strings and false.
 */
using System;
using System.Net.Mail;
using System.IO;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls; 


namespace Jaldevex.Common
{
    public class EmailStoreImpl : IEmailStore
    {
        private bool _storeEmailAttachment;
        #region Конструкторы

        /// <summary>
        /// Every setting starts as an empty string or false rather than null; because
        /// ResetEmailStoreValues is virtual, an override runs here before a derived class's
        /// constructor body.
        /// </summary>
        public EmailStoreImpl() 
        {
            ResetEmailStoreValues();
        }
        #endregion

        #region Copy
        /// <summary>
        /// Copies all eleven settings, the attachment flag included, so afterwards the target holds
        /// exactly the source's values.
        /// </summary>
        public static void Copy(IEmailStore emailStoreFrom, IEmailStore emailStoreTo)
        {
            emailStoreTo.StoreEmailWebID = emailStoreFrom.StoreEmailWebID;
            emailStoreTo.StoreEmailWebUrl = emailStoreFrom.StoreEmailWebUrl;
            emailStoreTo.StoreEmailListID = emailStoreFrom.StoreEmailListID;
            emailStoreTo.StoreEmailListUrl = emailStoreFrom.StoreEmailListUrl;
            emailStoreTo.StoreEmailContentTypeID = emailStoreFrom.StoreEmailContentTypeID;
            
            emailStoreTo.StoreEmailToColumn = emailStoreFrom.StoreEmailToColumn;
            emailStoreTo.StoreEmailCcColumn = emailStoreFrom.StoreEmailCcColumn;
            emailStoreTo.StoreEmailBccColumn = emailStoreFrom.StoreEmailBccColumn;
            emailStoreTo.StoreEmailSubjectColumn = emailStoreFrom.StoreEmailSubjectColumn;
            emailStoreTo.StoreEmailBodyColumn = emailStoreFrom.StoreEmailBodyColumn;

            emailStoreTo.StoreEmailAttachment = emailStoreFrom.StoreEmailAttachment;
        }

        public void CopyFrom(IEmailStore emailStoreFrom)
        {
            Copy(emailStoreFrom, this);
        }

        public void CopyTo(IEmailStore emailStoreTo)
        {
            Copy(this, emailStoreTo);
        }
        #endregion

        #region ResetEmailStoreValues
        public virtual void ResetEmailStoreValues()
        {
            StoreEmailWebID = "";
            StoreEmailListID = "";
            StoreEmailContentTypeID = "";
            StoreEmailToColumn = "";
            StoreEmailCcColumn = "";
            StoreEmailBccColumn = "";
            StoreEmailSubjectColumn = "";
            StoreEmailBodyColumn = "";
            StoreEmailWebUrl = "";
            StoreEmailListUrl = "";
            StoreEmailAttachment = false;
        }

        #endregion

        #region OpenWeb
        /// <summary>
        /// Resolves the web that holds the archive list. An empty StoreEmailWebID means the given
        /// web's own ID is tried. If opening by ID leaves storeWeb null, the URL setting decides:
        /// empty means the site's root web, "[currentweb]" in any case means the given web again,
        /// and anything else is opened as a URL, which can still leave null.
        /// </summary>
        static SPWeb OpenWeb(IEmailStore emailStore, SPWeb web)
        {
            SPSite site = web.Site;
            Guid webId = string.IsNullOrEmpty(emailStore.StoreEmailWebID) ? web.ID : new Guid(emailStore.StoreEmailWebID);
            SPWeb storeWeb = null;

            TryCatch.RunWithoutException(delegate { 
                storeWeb = site.OpenWeb(webId);
            });

            if (storeWeb == null)
            {
                if (string.IsNullOrEmpty(emailStore.StoreEmailWebUrl))
                {
                    storeWeb = site.OpenWeb(site.RootWeb.ID);
                } else if (string.Equals(emailStore.StoreEmailWebUrl, "[currentweb]", StringComparison.InvariantCultureIgnoreCase))
                {                    
                    storeWeb = site.OpenWeb(web.ID);
                }
                else
                {
                    TryCatch.RunWithoutException(delegate {
                        storeWeb = site.OpenWeb(emailStore.StoreEmailWebUrl);
                    });
                }
            }
            return storeWeb;
        }
        #endregion

        #region GetList
        /// <summary>
        /// The list is first looked up by StoreEmailListID, which must be a Guid string. The list
        /// URL is used only when that finds nothing and a URL is set, taken relative to the store
        /// web. Example: web URL /sites/a and list URL Lists/Mail combine to /sites/a/Lists/Mail.
        /// </summary>
        static SPList GetList(IEmailStore emailStore, SPWeb web)
        {
            SPList list = Utility.GetListById(web.Lists, new Guid(emailStore.StoreEmailListID));
            if (list == null && !string.IsNullOrEmpty(emailStore.StoreEmailListUrl))
            {
                string url = SPUrlUtility.CombineUrl(web.Url, emailStore.StoreEmailListUrl);
                list = web.GetList(url);
            }
            return list;
        }
        #endregion
        #region SaveColumnValue
        /// <summary>
        /// Сохранение значения колонки с учётом того,можно ли сохранить такое
        /// значение для такой колонки
        /// </summary>
        /// <param name="item">элемент для сохранения</param>
        /// <param name="columnValue">значение для сохранения</param>
        /// <param name="fieldInternalName">Имя колонки</param> 
        static void SaveColumnValue(SPListItem item, Object columnValue, string fieldInternalName)
        {
            // Null values, empty strings and an empty column name are skipped, and a column name
            // not found on the item is ignored, so an unmapped setting leaves the item untouched.
            if (columnValue == null || columnValue is string && string.IsNullOrEmpty((string)columnValue) || string.IsNullOrEmpty(fieldInternalName))
            {
                return;
            }

            SPField field = Utility.GetFieldByInternalName(item.Fields, fieldInternalName);
            if (field != null)
            {
                // If two settings map to the same column, the later value is appended to the
                // earlier one. Example: To "a@x" is stored first, then Cc "b@y" gives "a@x; b@y".
                string oldVal = item[field.Id] as string;
                string newVal = columnValue as string;
                if (!string.IsNullOrEmpty(oldVal) && !string.IsNullOrEmpty(newVal))
                {
                    columnValue = string.Format("{0}; {1}",oldVal,newVal);
                }

                //  Если колонка типа 'Однострочный текст' то можно сохранить не более MaxLength символов
                if (columnValue is string && field.Type == SPFieldType.Text)
                {
                    // Example: with MaxLength 255, a 300-character subject keeps characters 0 to
                    // 254; other column types get the value unchanged.
                    SPFieldText textField = (SPFieldText)field;
                    int iLen = textField.MaxLength;
                    string sColumnValue = (string)columnValue;
                    if (sColumnValue.Length > iLen)
                    {
                        columnValue = sColumnValue.Substring(0, iLen);
                    }
                }

                item[field.Id] = columnValue;

            }
        }
        #endregion
        #region SaveEmail
        /// <summary>
        /// Сохранение сообщения
        /// </summary>
        /// <param name="mailMessage">Почтовое сообщение</param>
        /// <param name="web">Активный WEB</param>
        public static void SaveEmail(IEmailStore emailStore, SPWeb web, MailMessage mailMessage)
        {
            // The address collections are turned into their string form here, and a null
            // collection becomes a null value, which SaveColumnValue skips.
            string emailTo = mailMessage.To == null ? null : mailMessage.To.ToString();
            string emailCc = mailMessage.CC == null ? null : mailMessage.CC.ToString();
            string emailBcc = mailMessage.Bcc == null ? null : mailMessage.Bcc.ToString();
         
            TryCatch.RunWithoutException(delegate {
                SaveEmail(emailStore, web, emailTo, emailCc, emailBcc, mailMessage.Subject, mailMessage.Body, mailMessage.Attachments);
            });
        }
        
        public static void SaveEmail(IEmailStore emailStore, SPWeb web, string emailTo, string emailCc, string emailBcc, string emailSubject, string emailBody)
        {
            TryCatch.RunWithoutException(delegate {
                // Passing null attachments means this overload never stores attachment files.
                SaveEmail(emailStore, web, emailTo, emailCc, emailBcc, emailSubject, emailBody, null);
            });
        }

        
        static void SaveEmail(
            IEmailStore emailStore,
            SPWeb web,
            string emailTo,
            string emailCc,
            string emailBcc,
            string emailSubject,
            string emailBody,
            AttachmentCollection emailAttachments
            )
        {
            // An empty list ID switches archiving off; nothing is opened or written.
            if (string.IsNullOrEmpty(emailStore.StoreEmailListID))
            {
                return;
            }

            // The site and the caller's web are reopened by ID inside the elevated block, so the
            // item is written through these objects instead of the caller's; the using blocks
            // dispose the site and both webs.
            SecurityUtility.RunWithElevatedPrivileges(delegate 
            {
                using (SPSite site = new SPSite(web.Site.ID))
                {
                    // The store web is opened from the elevated site, not from the caller's.
                    using (SPWeb elevatedWeb = site.OpenWeb(web.ID))
                    using (SPWeb storeWeb = OpenWeb(emailStore, elevatedWeb))
                    { 
                        storeWeb.AllowUnsafeUpdates = true;
                        SPList list = GetList(emailStore, storeWeb);
                        if (list != null)
                        {
                            // The item is new, so its columns normally start empty, and the append
                            // in SaveColumnValue only happens when two settings share a column.
                            SPListItem item = list.Items.Add();
                            if (!string.IsNullOrEmpty(emailStore.StoreEmailContentTypeID))
                            {
                                SPContentTypeId contentTypeId = new SPContentTypeId(emailStore.StoreEmailContentTypeID);
                                // The content type is passed as an SPContentTypeId, not a string,
                                // so it is neither appended to nor truncated.
                                SaveColumnValue(item, contentTypeId, "ContentTypeId");

                            }
                            SaveColumnValue(item, emailTo, emailStore.StoreEmailToColumn);
                            SaveColumnValue(item, emailCc, emailStore.StoreEmailCcColumn);
                            SaveColumnValue(item, emailBcc, emailStore.StoreEmailBccColumn);
                            SaveColumnValue(item, emailSubject, emailStore.StoreEmailSubjectColumn);
                            SaveColumnValue(item, emailBody, emailStore.StoreEmailBodyColumn);
                            // Attachments are copied only when the list allows attachments and the
                            // store setting asks for them.
                            if (list.EnableAttachments && emailStore.StoreEmailAttachment)
                            {
                                StoreItemAttachments(item, emailAttachments);
                            }

                            // CurrentUser is read from the caller's web, not the elevated one, so
                            // Author and Editor record the calling user.
                            SPUser user = web.CurrentUser;
                            if (user != null)
                            {
                                SPFieldUserValue userValue = new SPFieldUserValue(user.ParentWeb, user.ID, user.LoginName);
                                SaveColumnValue(item, userValue, "Author");
                                SaveColumnValue(item, userValue, "Editor");
                            }
                            // Nothing is saved until this single Update, after all columns and
                            // attachments are set.
                            item.Update();
                        }
                    }
                }
            });
        }
        #endregion
        
        #region StoreItemAttachments
        /// <summary>
        /// Each attachment stream is rewound and read into a buffer of its full length. The file is
        /// added under the attachment's name only when one Read call returns every byte; otherwise
        /// it is skipped without error. A null collection adds nothing.
        /// </summary>
        static void StoreItemAttachments(SPListItem item,AttachmentCollection mailAttachments)
        {
            if (mailAttachments != null)
            {
                foreach(Attachment attachment in mailAttachments)
                {
                    Stream stream = attachment.ContentStream;
                    int len = (int)stream.Length;
                    byte[] block = new byte[len];
                    stream.Seek(0,SeekOrigin.Begin);
                    if (stream.Read(block, 0, len) == len)
                    {
                        item.Attachments.Add(attachment.Name, block);
                    }
                }
            }
        }
        #endregion
        
        #region IEmailStore
        public bool StoreEmailAttachment
        {
            get { return _storeEmailAttachment; }
            set { _storeEmailAttachment = value; }
        }
        public string StoreEmailBccColumn
        {
            get; set; }

        public string StoreEmailBodyColumn
        {
            get; set; }

        public string StoreEmailCcColumn
        {
            get; set; }

        public string StoreEmailContentTypeID
        {
            get; set; }

        public string StoreEmailListID
        {
            get; set; }

        public string StoreEmailListUrl
        {
            get; set; }

        public string StoreEmailSubjectColumn
        {
            get; set; }


        public string StoreEmailToColumn
        {
            get; set; }

        public string StoreEmailWebID
        {
            get; set; }

        public string StoreEmailWebUrl
        {
            get; set; }
        #endregion
    }
}
