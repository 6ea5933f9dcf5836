/*
 * Static helpers for SharePoint server code: walking every web of a site collection, looking up
 * fields, lists, views, groups, users and items by id or name, reading item values as numbers,
 * text or HTML, and building list-form, icon and absolute URLs. Many lookups catch exceptions and
 * hand back null or an empty string, so callers test results instead of catching. Several members
 * open the site again under elevated rights through SecurityUtility or SPSecurity and then
 * re-check the signed-in user's permissions with DoesUserHavePermissions. Nested classes group
 * e-mail building and sending, formula prefixing, web-part and view inspection, URL string
 * handling, user and group membership tests, and a web.config modification for ScriptResource.axd.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.DirectoryServices;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using System.Web;
using System.Net;
using System.Web.UI;
using System.Web.Configuration;

namespace Jaldevex.Common
{
    /// <summary>
    /// 常用函数类
    /// </summary>
    public static class Utility
    {
        /// <summary>
        /// 从网站集里的顶级网站开始构造所有的网站
        /// </summary>
        /// <param name="web"></param>
        /// <param name="handler"></param>
        private static void BuildAllWebsRecursive(SPWeb web, OpenWebHandler handler)
        {
            // Depth-first walk: the handler sees a web before any of its children, and its return
            // value decides only whether this web's own sub-webs are visited. Returning false
            // prunes below this web, but the caller's loop still goes on to this web's siblings. A
            // null web is skipped without calling the handler.
            if (web != null)
            {
                bool needDeeper = handler(web);
                if (needDeeper)
                {
                    // Sub-webs are read only when the handler asked to go deeper, so a handler
                    // that returns false for every web costs a single callback.
                    SPWebCollection subWebs = web.Webs;
                    for (int n = 0; n < subWebs.Count; n++)
                    {
                        // Each child SPWeb comes from the collection indexer and is closed in the
                        // finally block below, even when the handler or a deeper level throws;
                        // only the web passed in by the caller is left for the caller to release.
                        SPWeb subWeb = subWebs[n];
                        try
                        {
                            BuildAllWebsRecursive(subWeb, handler);
                        }
                        finally
                        {
                            // By the time this runs, every descendant of subWeb has already been
                            // closed by the inner recursion, so webs are released bottom-up.
                            subWeb.Close();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 复制数据流
        /// </summary>
        /// <param name="source"></param>
        /// <param name="destination"></param>
        /// <param name="bufferSize"></param>
        public static void CopyStream(Stream source, Stream destination, int bufferSize)
        {
            // Reads chunks of at most bufferSize bytes until Read returns 0 at end of stream, and
            // writes exactly the count read because Read may return fewer bytes than asked. A
            // 10-byte source with bufferSize 4 is copied as writes of 4, 4 and 2. Neither stream
            // is rewound, flushed or closed here. A bufferSize of 0 copies nothing, and a negative
            // one throws when the buffer is allocated.
            int count;
            byte[] buffer = new byte[bufferSize];
            while ((count = source.Read(buffer, 0, buffer.Length)) != 0)
            {
                destination.Write(buffer, 0, count);
            }
        }

        /// <summary>
        /// 通过ID读取内容类型信息
        /// </summary>
        /// <param name="web"></param>
        /// <param name="ctypeID"></param>
        /// <returns></returns>
        public static SPContentType GetContentTypeByID(SPWeb web, string ctypeID)
        {
            // contentType starts as null and is only set inside the delegate, so if parsing the id
            // or the lookup fails before the assignment, null is what comes back.
            SPContentType contentType = null;
            TryCatch.RunWithoutException(() =>
            {
                // The id must be in SharePoint's content type id string form, for example one
                // starting with 0x; another form makes the SPContentTypeId constructor fail.
                SPContentTypeId contentTypeId = new SPContentTypeId(ctypeID);
                contentType = web.ContentTypes[contentTypeId];
            });
            return contentType;
        }

        /// <summary>
        /// 根据请求的URL地址读取内容类型信息
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public static SPContentType GetCurrentContentType(System.Web.HttpRequest request)
        {
            SPContentType contentType = null;
            // The content type id is taken from the "ctype" query-string parameter; when that
            // parameter is absent or empty the method returns null without touching SPContext.
            string ctypeID = request.QueryString["ctype"];
            if (!string.IsNullOrEmpty(ctypeID))
            {
                // Resolves the id against the web of the current SharePoint request, so this
                // overload only works inside a request that has an SPContext.
                contentType = GetContentTypeByID(SPContext.Current.Web, ctypeID);
            }
            return contentType;
        }

        /// <summary>
        /// 获取当前站点集下所有网站的ID列表，使用提权后的用户，然后筛选出当前登录用户有权限访问的列表
        /// </summary>
        /// <returns></returns>
        public static Dictionary<Guid, string> GetCurrentSiteAllWebs()
        {
            // Result maps web ID to web title; it stays empty for anonymous requests, because
            // CurrentUser is null and the walk is not started.
            Dictionary<Guid, string> websData = new Dictionary<Guid, string>();
            SPContext context = SPContext.Current;
            // Only the ID of the current request's site is carried into the elevated block, where
            // a new SPSite is opened so that the walk runs with elevated rights; that new site is
            // disposed by the using statement.
            SPSite elevatedSite = context.Site;
            SPUser user = context.Web.CurrentUser;
            if (user != null)
            {
                // The login is read before elevation so that the permission check below is made
                // for the signed-in user and not for the identity the elevated site runs as.
                string userLogin = user.LoginName;
                SecurityUtility.RunWithElevatedPrivileges(delegate()
                {
                    using (SPSite site = new SPSite(elevatedSite.ID))
                    {
                        BuildAllWebsRecursive(site.RootWeb, delegate(SPWeb _web)
                        {
                            // The three permission flags are combined into one mask, so a web is
                            // listed only when the user holds all of view pages, open items and
                            // view list items on it.
                            if (_web.DoesUserHavePermissions(userLogin, SPBasePermissions.ViewPages | SPBasePermissions.OpenItems | SPBasePermissions.ViewListItems))
                            {
                                // Web IDs are unique within a site collection, so each web is
                                // added at most once and Add does not meet a duplicate key.
                                websData.Add(_web.ID, _web.Title);
                            }
                            // Always true, so every web is visited, including sub-webs of webs the
                            // user may not see; a sub-web can be listed even when its parent is
                            // not.
                            return true;
                        });
                    }
                });
            }
            return websData;
        }

        /// <summary>
        /// 根据字段名字读取SPField对象
        /// </summary>
        /// <param name="fields"></param>
        /// <param name="fieldDisplayName">字段显示名称</param>
        /// <returns></returns>
        public static SPField GetFieldByDisplayName(SPFieldCollection fields, string fieldDisplayName)
        {
            // Linear scan returning the first field whose Title equals the name under a
            // case-sensitive invariant-culture comparison; fields with an empty title are skipped.
            // A null name matches nothing, and any exception during enumeration ends the scan with
            // null.
            try
            {
                foreach (SPField curField in fields)
                {
                    if (curField != null && !string.IsNullOrEmpty(curField.Title) &&
                        curField.Title.Equals(fieldDisplayName, StringComparison.InvariantCulture))
                    {
                        return curField;
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// 通过字段ID访问字段
        /// </summary>
        /// <param name="fields"></param>
        /// <param name="fieldId"></param>
        /// <returns></returns>
        public static SPField GetFieldById(SPFieldCollection fields, Guid fieldId)
        {
            // Guid.Empty is rejected up front and returns null without enumerating the collection;
            // otherwise the first field with that Id is returned, and an exception during the scan
            // also yields null.
            if (!Guid.Empty.Equals(fieldId))
            {
                try
                {
                    foreach (SPField curField in fields)
                    {
                        if (curField != null && curField.Id.Equals(fieldId))
                        {
                            return curField;
                        }
                    }
                }
                catch
                {
                }
            }

            return null;
        }

        /// <summary>
        /// 过时，在官方的SPFieldCollection代码中，使用此方法不分列表/库均使用了难以理解的方式访问最顶级列表或库，一般不推荐，如果真的有需要，
        /// 最好直接索引访问List/Library，例如list.Fields[1]，尽管这可能只访问到的Hidden=true的二级隐藏字段。
        /// 根据序号位置访问字段（如果列表中存在二级隐藏字段将有可能访问到二级隐藏字段）
        /// </summary>
        /// <param name="fields"></param>
        /// <param name="idx"></param>
        /// <returns></returns>
        [Obsolete]
        public static SPField GetFieldByIndex(SPFieldCollection fields, int idx)
        {
            // Plain indexer access; an index the collection rejects, such as one past the end,
            // leaves field as null instead of throwing to the caller.
            SPField field = null;
            try
            {
                field = fields[idx];
            }
            catch
            {
            }
            return field;
        }

        /// <summary>
        /// 通过字段InternalName访问字段
        /// </summary>
        /// <param name="fields"></param>
        /// <param name="fieldInternalName"></param>
        /// <returns></returns>
        public static SPField GetFieldByInternalName(SPFieldCollection fields, string fieldInternalName)
        {
            // Exact, case-sensitive invariant-culture match on InternalName, first match wins. An
            // exception from any field or from enumeration ends the scan and the method returns
            // null.
            SPField field = null;
            try
            {
                foreach (SPField curField in fields)
                {
                    if (curField != null &&
                        curField.InternalName.Equals(fieldInternalName, StringComparison.InvariantCulture))
                    {
                        return curField;
                    }
                }
            }
            catch
            {
            }

            return field;
        }

        /// <summary>
        /// 根据字段名字读取SPField对象
        /// </summary>
        /// <param name="fields"></param>
        /// <param name="fieldName">名字</param>
        /// <returns></returns>
        public static SPField GetFieldByName(SPFieldCollection fields, string fieldName)
        {
            // Internal name is tried first and display name only when that finds nothing. So if
            // one field's internal name and another field's display name are both "Status", the
            // field with internal name "Status" is returned.
            SPField field = GetFieldByInternalName(fields, fieldName);
            if (field == null)
            {
                field = GetFieldByDisplayName(fields, fieldName);
            }

            return field;
        }

        /// <summary>
        /// 读取SPItem的double属性值
        /// </summary>
        /// <param name="item"></param>
        /// <param name="field"></param>
        /// <returns></returns>
        public static double? GetFieldDoubleValue(SPListItem item, SPField field)
        {
            // Tries three ways in order: a boxed double is returned as is; anything whose ToString
            // parses as a double in the current culture is returned parsed; otherwise a string in
            // the "type;#value" form is split and its second part parsed with the invariant
            // culture.
            double doubleValue;
            // The value is read by field Id, so field must be non-null and belong to the item's
            // list.
            object val = item[field.Id];
            if (val == null)
            {
                return null;
            }
            else if (val is double)
            {
                return (double)val;
            }
            else if (double.TryParse(val.ToString(), out doubleValue))
            {
                return doubleValue;
            }

            // Reached only when the first parse failed; a non-string value that did not parse ends
            // here with null.
            string str = val as string;
            if (string.IsNullOrEmpty(str))
            {
                return null;
            }
            // Example: "float;#12.5" fails the current-culture parse above because of its prefix,
            // splits into "float" and "12.5", and returns 12.5. "error;#..." or a string with more
            // or fewer than one ";#" separator returns null.
            string[] strVectors = str.Split(new string[] { ";#" }, StringSplitOptions.None);
            if (2 == strVectors.Length && strVectors[0] != "error" &&
                double.TryParse(strVectors[1], NumberStyles.Any, CultureInfo.InvariantCulture, out doubleValue))
            {
                return doubleValue;
            }

            return null;
        }

        /// <summary>
        /// 根据指定类型得到此库、列表中的所有字段
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="fields"></param>
        /// <returns></returns>
        public static List<T> GetFiledsByType<T>(SPFieldCollection fields) where T : SPField
        {
            // Selection is by CLR type through an as-cast, so fields whose class derives from T
            // are included too. Exceptions inside GoToAllFields are swallowed, so a failure part
            // way through returns the fields gathered up to that point.
            List<T> fieldResult = new List<T>();
            GoToAllFields(fields, delegate(SPField field)
                {
                    T _field = field as T;
                    if (_field != null)
                    {
                        fieldResult.Add(_field);
                    }
                });
            return fieldResult;
        }

        /// <summary>
        /// 根据指定类型得到此库、列表中的所有字段
        /// </summary>
        /// <param name="fields"></param>
        /// <param name="fieldType"></param>
        /// <returns></returns>
        public static List<SPField> GetFiledsByType(SPFieldCollection fields, SPFieldType fieldType)
        {
            // Unlike the generic overload, this one compares the field's Type property exactly, so
            // a field is returned only when its declared SPFieldType equals fieldType, whatever
            // its CLR class.
            List<SPField> fieldResult = new List<SPField>();
            GoToAllFields(fields, delegate(SPField field)
                {
                    if (field != null && field.Type == fieldType)
                    {
                        fieldResult.Add(field);
                    }
                });
            return fieldResult;
        }

        /// <summary>
        /// 根据名字获取组
        /// </summary>
        /// <param name="groups"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        public static SPGroup GetGroupByName(SPGroupCollection groups, String name)
        {
            // Walks the collection by index and returns the first group whose Name equals name
            // with an ordinal, case-sensitive comparison; null when none matches.
            for (int n = 0; n < groups.Count; n++)
            {
                SPGroup group = groups[n];
                if (group.Name.Equals(name))
                {
                    return group;
                }
            }
            return null;
        }

        /// <summary>
        /// 根据名字获取组
        /// </summary>
        /// <param name="web"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        public static SPGroup GetGroupByName(SPWeb web, String name)
        {
            // Searches SiteGroups, the groups of the whole site collection, not only groups that
            // have rights on this web.
            return GetGroupByName(web.SiteGroups, name);
        }

        /// <summary>
        /// 附件是否存在
        /// </summary>
        /// <param name="item"></param>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public static bool GetIsAttachmentExists(SPListItem item, string fileName)
        {
            // Compares each attachment file name with fileName, case-sensitively under the
            // invariant culture; fileName must be non-null when the item has attachments, since
            // Equals is called on it.
            SPAttachmentCollection attachments = item.Attachments;
            if (attachments != null)
            {
                for (int n = 0; n < attachments.Count; n++)
                {
                    if (fileName.Equals(attachments[n], StringComparison.InvariantCulture))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// 根据列表项的ID获取SPListItem
        /// </summary>
        /// <param name="items">列表项集合</param>
        /// <param name="itemId">列表项在列表中的ID</param>
        /// <returns></returns>
        public static SPListItem GetItemById(SPListItemCollection items, int itemId)
        {
            // Any exception from GetItemById, for example when no item has that ID, results in
            // null.
            SPListItem item = null;
            try
            {
                item = items.GetItemById(itemId);
            }
            catch
            {
            }
            return item;
        }

        /// <summary>
        /// 获取表格中字段的Html字符串，查看对应列表中的内容详细请求使用本函数
        /// </summary>
        /// <param name="item"></param>
        /// <param name="field"></param>
        /// <returns></returns>
        public static string GetItemValueAsHtml(SPListItem item, SPField field)
        {
            // Returns "" when the item has no value for the field or when reading or formatting
            // throws. A DateTime value is converted with ToUniversalTime before formatting only
            // when the field's Type is DateTime and the field is an SPFieldDateTime; all three
            // checks must hold, otherwise the value is formatted as read.
            string result = "";
            TryCatch.RunWithoutException(() =>
            {
                object val = item[field.Id];
                if (val != null)
                {
                    if (val is DateTime && field.Type == SPFieldType.DateTime && field is SPFieldDateTime)
                    {
                        val = ((DateTime)val).ToUniversalTime();
                    }
                    result = field.GetFieldValueAsHtml(val);
                }
            });
            return result;
        }

        /// <summary>
        /// 获取表格中字段的文本，等价于item["xxx"]
        /// </summary>
        /// <param name="item"></param>
        /// <param name="field"></param>
        /// <returns></returns>
        public static string GetItemValueAsText(SPListItem item, SPField field)
        {
            // Follows the same path as GetItemValueAsHtml, including the DateTime conversion, but
            // formats with GetFieldValueAsText; changes to one usually belong in the other as
            // well.
            string result = "";
            TryCatch.RunWithoutException(() =>
            {
                object val = item[field.Id];
                if (val != null)
                {
                    if (val is DateTime && field.Type == SPFieldType.DateTime && field is SPFieldDateTime)
                    {
                        val = ((DateTime)val).ToUniversalTime();
                    }
                    result = field.GetFieldValueAsText(val);
                }
            });
            return result;
        }

        /// <summary>
        /// 根据列表ID获取录表
        /// </summary>
        /// <param name="lists"></param>
        /// <param name="listId"></param>
        /// <returns></returns>
        public static SPList GetListById(SPListCollection lists, Guid listId)
        {
            // Linear scan by index with the count read once; a null collection or no match gives
            // null.
            if (lists != null)
            {
                int count = lists.Count;
                for (int n = 0; n < count; n++)
                {
                    SPList list = lists[n];
                    if (list != null && list.ID.Equals(listId))
                    {
                        return list;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// 通过List ID读取List
        /// </summary>
        /// <param name="site"></param>
        /// <param name="listId"></param>
        /// <returns></returns>
        public static SPList GetListByIdInSite(SPSite site, Guid listId)
        {
            // Searches every web of the site collection under elevated rights for the list,
            // skipping webs where the caller lacks view and open permissions, then returns the
            // list as seen through the caller's own site. Null when no permitted web holds it.
            SPList list = null;
            SecurityUtility.RunWithElevatedPrivileges(delegate()
              {
                  // The elevated copy of the site is opened from the caller's site ID and disposed
                  // when the walk ends; no object from it is returned.
                  using (SPSite siteAsSystem = new SPSite(site.ID))
                  {
                      BuildAllWebsRecursive(siteAsSystem.RootWeb, delegate(SPWeb _web)
                      {
                          // The login is read from the caller's own site on each callback, so the
                          // permission test concerns the signed-in user rather than the elevated
                          // identity.
                          if (_web.DoesUserHavePermissions(site.RootWeb.CurrentUser.LoginName, SPBasePermissions.ViewPages | SPBasePermissions.OpenItems | SPBasePermissions.ViewListItems))
                          {
                              SPList findList = GetListById(_web.Lists, listId);
                              if (findList != null)
                              {
                                  // The list is opened again from the caller's own site so the
                                  // returned SPList runs under the caller's rights; its web is
                                  // left open for the list and released with the caller's site.
                                  SPWeb web = site.OpenWeb(_web.ID);
                                  list = GetListById(web.Lists, listId);
                                  // False stops the descent below this web only; the walk still
                                  // continues through the remaining sibling webs, where no second
                                  // list with this ID is found.
                                  return false;
                              }
                          }
                          // True keeps searching beneath this web, including when the user has no
                          // permission here, so lists in permitted sub-webs of forbidden webs can
                          // still be found.
                          return true;
                      });
                  }
              });
            return list;
        }

        /// <summary>
        /// 对【SPListItemCollection.GetItemById(id)】在错误时返回null的安全封装
        /// </summary>
        /// <param name="list"></param>
        /// <param name="itemId"></param>
        /// <returns></returns>
        public static SPListItem GetListItemById(SPList list, int itemId)
        {
            // Passes null as the params array, so fields is null in the overload below and the
            // query returns all fields.
            return GetListItemById(list, itemId, null);
        }

        /// <summary>
        /// 根据项ID得到表项
        /// </summary>
        /// <param name="list"></param>
        /// <param name="itemId"></param>
        /// <param name="fields"></param>
        /// <returns></returns>
        public static SPListItem GetListItemById(SPList list, int itemId, params SPField[] fields)
        {
            // A CAML equality operand on the ID field is built by QueryBuilder; the ID is
            // formatted with the invariant culture so no culture-specific digits or separators
            // reach the query.
            string idCondition = QueryBuilder.BuildQueryOperand(GetFieldByInternalName(list.Fields, "ID"), itemId.ToString(CultureInfo.InvariantCulture),
                                                                        QueryBuilder.ArithmeticOperator.Eq);
            string templateField = @"<FieldRef Name='{0}'/>";
            StringBuilder sbViewFields = new StringBuilder("");
            // ViewFields is set only when fields were passed, and then ID always comes first.
            // Fields [Title] give "<FieldRef Name='ID'/><FieldRef Name='Title'/>"; an explicitly
            // empty array gives ID alone, so only that column is loaded.
            if (fields != null)
            {
                sbViewFields.Append(string.Format(templateField, "ID"));
                if (fields != null)
                {
                    for (int n = 0; n < fields.Length; n++)
                    {
                        string fieldName = fields[n].InternalName;
                        sbViewFields.Append(string.Format(templateField, fieldName));
                    }
                }
            }
            // RecursiveAll scope makes the query see items inside folders, not just those at the
            // list root.
            SPQuery query = new SPQuery()
                                {
                                    ViewAttributes = "Scope=\"RecursiveAll\"",
                                    Query = string.Format(
                                        @"
<Where>
    {0}
</Where>", idCondition),
                                    ViewFields = sbViewFields.ToString()
                                };
            SPListItemCollection collection = list.GetItems(query);
            // IDs are unique in a list, so at most one item is expected; an empty result gives
            // null.
            return collection.Count > 0 ? collection[0] : null;
        }

        /// <summary>
        /// 通过字串数组组生成的IN条件查询SPQuery
        /// </summary>
        /// <param name="list"></param>
        /// <param name="itemsIds"></param>
        /// <returns></returns>
        public static SPListItemCollection GetListItemsByIds(SPList list, params string[] itemsIds)
        {
            // Same lookup with no ordering added to the query.
            return GetListItemsByIds(list, null, itemsIds);
        }

        /// <summary>
        /// 通过ID列表得到ListItem列表
        /// </summary>
        /// <param name="list"></param>
        /// <param name="sortField"></param>
        /// <param name="itemsIds"></param>
        /// <returns></returns>
        public static SPListItemCollection GetListItemsByIds(SPList list, SPField sortField, params string[] itemsIds)
        {
            SPListItemCollection result = null;
            // The ID field is resolved by internal name and reused for every operand.
            SPField idField = GetFieldByInternalName(list.Fields, "ID");

            List<string> operands = new List<string>();
            // itemsIds and each of its entries must be non-null, because each entry is trimmed
            // before use; the values are not checked to be integers.
            foreach (string id in itemsIds)
            {
                string idItem = id.Trim();
                string idItemQuery = QueryBuilder.BuildQueryOperand(idField, idItem,
                                                                           QueryBuilder.ArithmeticOperator.Eq);
                operands.Add(idItemQuery);
            }

            // No ids means no query is run and the method returns null, not an empty collection.
            if (0 < operands.Count)
            {
                // Operands are combined with Or by QueryBuilder, so ids "3" and " 7" become two
                // equality conditions on ID for 3 and 7 joined into one Where clause.
                string condition = QueryBuilder.UnionOperands(operands, "Or");
                SPQuery query = new SPQuery()
                                {
                                    ViewAttributes = "Scope=\"RecursiveAll\"",
                                    Query = string.Format(@"
<Where>
    {0}
</Where>", condition)
                                };
                // An order clause is appended only when a sort field is given; otherwise the
                // list's own order is used.
                if (sortField != null)
                {
                    QueryBuilder.AppendQueryOrder(query, sortField, true);
                }

                result = list.GetItems(query);
            }

            return result;
        }

        /// <summary>
        /// 根据登陆名读取SPUser
        /// </summary>
        /// <param name="users"></param>
        /// <param name="loginName"></param>
        /// <returns></returns>
        public static SPUser GetUserByLogin(SPUserCollection users, string loginName)
        {
            SPUser user = null;
            try
            {
                // The indexer throws when no user has that login, which is turned into a null
                // result here.
                user = users[loginName];
            }
            catch
            {
            }
            return user;
        }

        /// <summary>
        /// 根据当前上下文访问视图
        /// </summary>
        /// <returns></returns>
        public static SPView GetViewByCurrentContext()
        {
            // Null outside a page that has a view context, or when reading the context throws.
            SPView view = null;
            TryCatch.RunWithoutException(() =>
            {
                SPContext context = SPContext.Current;
                if (context != null && context.ViewContext != null)
                {
                    view = context.ViewContext.View;
                }
            });
            return view;
        }

        /// <summary>
        /// 根据DispName访问视图
        /// </summary>
        /// <param name="views"></param>
        /// <param name="dispName"></param>
        /// <returns></returns>
        public static SPView GetViewByDisplayName(SPViewCollection views, string dispName)
        {
            // Returns the first view whose Title equals dispName with the == operator, which is
            // ordinal and case-sensitive; null for a null collection or no match.
            if (views != null)
            {
                int count = views.Count;
                for (int n = 0; n < count; n++)
                {
                    SPView view = views[n];
                    if (view != null && view.Title == dispName)
                    {
                        return view;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// 根据id访问视图
        /// </summary>
        /// <param name="views"></param>
        /// <param name="viewId"></param>
        /// <returns></returns>
        public static SPView GetViewById(SPViewCollection views, Guid viewId)
        {
            // First view whose ID equals viewId; null for a null collection or no match.
            if (views != null)
            {
                int count = views.Count;
                for (int n = 0; n < count; n++)
                {
                    SPView view = views[n];
                    if (view != null && view.ID.Equals(viewId))
                    {
                        return view;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// 根据URL访问视图
        /// </summary>
        /// <param name="views"></param>
        /// <param name="url"></param>
        /// <returns></returns>
        public static SPView GetViewByUrl(SPViewCollection views, string url)
        {
            // Case-insensitive comparison against SPView.Url, so url must be given in the same
            // form as that property holds; a view with a null Url would throw here.
            if (views != null)
            {
                int count = views.Count;
                for (int n = 0; n < count; n++)
                {
                    SPView view = views[n];
                    if (view != null && view.Url.Equals(url, StringComparison.InvariantCultureIgnoreCase))
                    {
                        return view;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// 根据传入的视图生成一个SPQuery
        /// </summary>
        /// <param name="view"></param>
        /// <returns></returns>
        public static SPQuery GetViewQuery(SPView view)
        {
            // Copies only the CAML Query and the view scope; row limit, view fields and other view
            // settings are not carried into the SPQuery.
            SPQuery query = new SPQuery();
            query.Query = view.Query;
            // A non-default scope is written as a ViewAttributes string, for example Recursive
            // gives Scope="Recursive"; the default scope leaves ViewAttributes unset.
            if (view.Scope != SPViewScope.Default)
            {
                query.ViewAttributes = string.Format("Scope=\"{0}\"", view.Scope.ToString());
            }
            return query;
        }

        /// <summary>
        /// 得到上下文网站
        /// </summary>
        /// <param name="field"></param>
        /// <returns></returns>
        public static SPWeb GetWebFromField(SPField field)
        {
            // The request's web is preferred even when the field belongs to a list in another web;
            // the field's parent web is used only without a request context. A site column with no
            // parent list and no context gives null.
            SPWeb web = null;
            if (SPContext.Current != null)
            {
                web = SPContext.Current.Web;
            }
            if (web == null && field.ParentList != null)
            {
                web = field.ParentList.ParentWeb;
            }
            return web;
        }

        /// <summary>
        /// 获取网站语言
        /// </summary>
        /// <param name="web"></param>
        /// <returns></returns>
        public static CultureInfo GetWebLanguageCulture(SPWeb web)
        {
            CultureInfo cultureInfo = null;
            // SPWeb.Language is an LCID, for example 1033 or 2052, cast to int for the CultureInfo
            // constructor.
            int lcid = (int)web.Language;
            try
            {
                // 根据网站集的语言创建一个CultureInfo
                cultureInfo = new CultureInfo(lcid, false);
            }
            catch (Exception)
            {

            }

            // Null when the LCID is not a culture the runtime can create; useUserOverride false
            // keeps formats at the culture's defaults rather than the machine user's settings.
            return cultureInfo;
        }

        /// <summary>
        /// 得到此库、列表中的所有字段
        /// </summary>
        /// <param name="fields"></param>
        /// <param name="handler"></param>
        public static void GoToAllFields(SPFieldCollection fields, GoToAllFieldsDelegate handler)
        {
            // Calls handler for each non-null field; a null collection does nothing. An exception
            // from enumeration or from the handler ends the walk silently, and whatever the
            // handler did for earlier fields stays done.
            try
            {
                if (fields != null)
                {
                    foreach (SPField field in fields)
                    {
                        if (field != null)
                        {
                            handler(field);
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// 获取内容信息是否是从右到左
        /// </summary>
        /// <returns></returns>
        public static bool IsRTL()
        {
            // Reads the current thread's UI culture, not the language of any SharePoint web.
            return System.Globalization.CultureInfo.CurrentUICulture.TextInfo.IsRightToLeft;
        }

        /// <summary>
        /// 以指定的字符串拼接两个或多个字符串
        /// </summary>
        /// <param name="separator"></param>
        /// <param name="values"></param>
        /// <returns></returns>
        public static string JoinStrings(string separator, params string[] values)
        {
            // Keeps repeated values; use the overload with excludeEquals to drop them.
            return JoinStrings(separator, false, values);
        }

        /// <summary>
        /// 以指定的字符串拼接两个或多个字符串
        /// </summary>
        /// <param name="separator"></param>
        /// <param name="excludeEquals"></param>
        /// <param name="values"></param>
        /// <returns></returns>
        public static string JoinStrings(string separator, bool excludeEquals, params string[] values)
        {
            // Null and empty entries are skipped and the separator is written only between
            // appended values, so skipped entries never leave doubled separators. With ",",
            // excludeEquals true and "a", "", "b", "a" the result is "a,b"; with false it is
            // "a,b,a".
            StringBuilder text = new StringBuilder();
            if ((values != null) && (0 < values.Length))
            {
                Hashtable equalsMaps = new Hashtable();
                for (int i = 0; i < values.Length; i++)
                {
                    string valuei = values[i];
                    // Repeats are found through a Hashtable keyed by the string, so equality is
                    // exact and case-sensitive: "A" and "a" both appear.
                    if (!string.IsNullOrEmpty(valuei) && (!excludeEquals || (equalsMaps[valuei] == null)))
                    {
                        // Every appended value is recorded even when excludeEquals is false,
                        // though the map is then never consulted.
                        equalsMaps[valuei] = new object();
                        if (text.Length != 0)
                        {
                            text.Append(separator);
                        }
                        text.Append(valuei);
                    }
                }
            }
            return text.ToString();
        }

        /// <summary>
        /// 打开eventreceiver的当前事务网站
        /// </summary>
        /// <param name="properties"></param>
        /// <returns></returns>
        public static SPWeb OpenWebInEventReceiver(SPItemEventProperties properties)
        {
            // Tries two ways to open the event's web and returns null when both fail; the caller
            // owns whatever SPWeb is returned.
            SPWeb web = null;
            TryCatch.RunWithoutException(() =>
            {
                /// 通过该函数在sp2007中得到上下文网站
                web = properties.OpenWeb();
            });
            // The second way runs only when the first gave no web, whether OpenWeb returned null
            // or threw.
            if (web == null)
            {
                TryCatch.RunWithoutException(() =>
                {
                    //对sp2003、sp2010有效的方式
                    Uri uri = new Uri(properties.WebUrl);
                    // Looks up a non-public SPSite constructor taking a farm, a Uri and a bool
                    // through reflection and calls it with the local farm and the event's web URL.
                    SPSite site = (SPSite)typeof(SPSite).GetConstructor(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic,
                       null, new Type[] { typeof(SPFarm), typeof(Uri), typeof(bool) }, null).Invoke(System.Reflection.BindingFlags.NonPublic,
                       null, new object[] { SPFarm.Local, uri, true }, CultureInfo.CurrentCulture);
                    // RelativeWebUrl selects the event's web inside the site opened from WebUrl.
                    web = site.OpenWeb(properties.RelativeWebUrl);
                });
            }
            return web;
        }

        /// <summary>
        /// 打开eventreceiver的当前事务网站
        /// 先尝试使用HttpContext
        /// </summary>
        /// <param name="properties"></param>
        /// <returns></returns>
        public static SPWeb OpenWebInEventReceiver(SPItemEventProperties properties, HttpContext context)
        {
            // The HttpContext is used only as a last resort, after both ways in the overload above
            // produced no web and only when a context was given.
            SPWeb web = OpenWebInEventReceiver(properties);
            if (web == null && context != null)
            {
                TryCatch.RunWithoutException(() =>
                {
                    web = SPControl.GetContextWeb(context);
                });
            }
            return web;
        }

        /// <summary>
        /// 判断是否开启回收站
        /// </summary>
        /// <param name="list"></param>
        /// <returns></returns>
        public static bool RecycleBinEnabled(SPList list)
        {
            // Recycle bin state is a web-level setting, read from the list's parent web.
            return list.ParentWeb.RecycleBinEnabled;
        }

        /// <summary>
        /// 设置列的描述文字的通用方式(并不是Field控件的描述，而是字段本身的描述)
        /// </summary>
        /// <param name="fieldControl">sp字段控件fieldControl.Field为本身控件</param>
        /// <param name="description"></param>
        public static void SetColumnDescription(BaseFieldControl fieldControl, string description)
        {
            // Works only on the standard form layout: the control's parent must be a FormField,
            // its parent a TemplateContainer with at least three child controls, and the third of
            // those a LiteralControl whose text begins with "</h3></td>". Any other structure
            // leaves the page unchanged without error.
            Control fieldParent = fieldControl.Parent;
            if (fieldParent is FormField)
            {
                fieldParent = fieldParent.Parent;
                if (fieldParent is TemplateContainer && fieldParent.Controls.Count > 2)
                {
                    fieldParent = fieldParent.Controls[2];
                    LiteralControl html = fieldParent as LiteralControl;
                    if (html != null)
                    {
                        string htmlText = html.Text;
                        if (htmlText.StartsWith(@"</h3></td>", StringComparison.InvariantCultureIgnoreCase))
                        {
                            string descHtml =
                                @"<div style=""width:350px;font-weight:normal;white-space:normal"" class=""ms-descriptiontext""> " + description + @" </div>";
                            // Index 5 is just after "</h3>", so the description div lands between
                            // "</h3>" and "</td>": "</h3></td><td>" becomes "</h3><div ...> text
                            // </div></td><td>". description is placed into the markup as given, so
                            // it may itself carry HTML.
                            htmlText = htmlText.Insert(5, descHtml);
                            html.Text = htmlText;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 忽略不区分大小写比较字符串内容(使用不区分文化变化的比较方式)
        /// </summary>
        /// <param name="str1"></param>
        /// <param name="str2"></param>
        /// <returns></returns>
        public static bool StsCompareStrings(string str1, string str2)
        {
            // Invariant culture with IgnoreCase, so "Title" and "TITLE" are equal whatever the
            // thread culture; two nulls compare as equal and a null never equals a non-null
            // string.
            CompareInfo compareInfo = CultureInfo.InvariantCulture.CompareInfo;
            return 0 == compareInfo.Compare(str1, str2, CompareOptions.IgnoreCase);
        }

        /// <summary>
        /// Returns the constant true; WebConfig.EnsureAddScriptHandlers tests it before building
        /// its modification.
        /// </summary>
        public static bool IsSharePoint2010
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Returns the constant false.
        /// </summary>
        public static bool IsSharePoint2013
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// 处理邮件内容及发送
        /// </summary>
        public static class Email
        {
            /// <summary>
            /// 增加邮件.地址.集合
            /// </summary>
            /// <param name="address"></param>
            /// <param name="emails"></param>
            private static void AddEmailAddresses(System.Net.Mail.MailAddressCollection address, List<string> emails)
            {
                string addresses = "";
                if (emails != null && 0 < emails.Count)
                {
                    addresses = JoinStrings(",", true, emails.ToArray());
                }
                if (!string.IsNullOrEmpty(addresses))
                {
                    address.Add(addresses);
                }
            }

            /// <summary>
            /// 构造ClassSelect部分的Regex表达式
            /// </summary>
            /// <param name="html"></param>
            /// <returns></returns>
            private static string BuildClassesRegexSelectorPart(string html)
            {
                // Builds a regex alternation of class selectors from every class attribute in the
                // HTML, for use against the core stylesheet. "ms-WPBody" always comes first
                // because the e-mail body is given that class. For `<div class="a b">` the result
                // is `\.ms-WPBody|\.a|\.b`; empty HTML gives "".
                Hashtable itemClasses = new Hashtable();
                StringBuilder sbRegex = new StringBuilder();
                if (!string.IsNullOrEmpty(html))
                {
                    sbRegex.Append(@"\.ms-WPBody");
                    itemClasses["ms-WPBody"] = new object();
                    // The CLASS group takes a double-quoted, single-quoted or bare attribute
                    // value, so class="x", class='x' and class=x are all found,
                    // case-insensitively.
                    Regex classRegex = new Regex(@"<.*?[^>] class\s*=\s*(?<CLASS>""[^""]*""|'[^']*'|[^""'<>\s]+)", RegexOptions.IgnoreCase);
                    MatchCollection matches = classRegex.Matches(html);
                    if (matches.Count > 0)
                    {
                        foreach (Match item in matches)
                        {
                            Group classes = item.Groups["CLASS"];
                            if (classes != null && 0 < classes.Length)
                            {
                                // A class value is split on single spaces and each part stripped
                                // of quotes and spaces, so "a  b" yields "a" and "b" with the
                                // empty piece dropped.
                                string[] vectors = classes.Value.Split(new char[] { ' ' });
                                foreach (string v in vectors)
                                {
                                    string classV = v.Trim(new char[] { '\'', '"', ' ' });
                                    // The Hashtable, seeded with ms-WPBody, ensures each class
                                    // name enters the alternation once.
                                    if (!string.IsNullOrEmpty(classV) && itemClasses[classV] == null)
                                    {
                                        itemClasses[classV] = new object();
                                        sbRegex.AppendFormat(@"|\.{0}", classV);
                                    }
                                }
                            }
                        }
                    }
                }
                return sbRegex.ToString();
            }

            /// <summary>
            /// 构建字符串的emails
            /// </summary>
            /// <param name="emails"></param>
            /// <returns></returns>
            private static string BuildEmailAddress(List<string> emails)
            {
                // Joined with "; " and repeats removed, the form used for the to, cc and bcc
                // properties of SPUtility.SendEmail; null or empty gives "".
                string emailsString = "";
                if (emails != null && 0 < emails.Count)
                {
                    emailsString = JoinStrings(@"; ", true, emails.ToArray());
                }

                return emailsString;
            }

            /// <summary>
            /// 构建邮件html内容
            /// </summary>
            /// <param name="html"></param>
            /// <param name="page"></param>
            /// <returns></returns>
            public static string BuildEmailContent(string html, Page page)
            {
                // Null or empty HTML is returned unchanged. Otherwise URLs are made absolute first
                // and the result is then wrapped in a full document whose style block is picked
                // from the classes the HTML uses; MakeAbsoluteUrl needs an SPContext when the HTML
                // contains links, and page must be non-null for the stylesheet path.
                if (!string.IsNullOrEmpty(html))
                {
                    html = MakeAbsoluteUrl(html);

                    html = MakeFullHtmlContent(html, page);
                }
                return html;
            }

            /// <summary>
            /// 构造邮件的CSS样式
            /// </summary>
            /// <param name="html"></param>
            /// <param name="page"></param>
            /// <returns></returns>
            private static string BuildEmailCSSStyle(string html, Page page)
            {
                // Collects from the core stylesheet each CSS rule whose selector mentions one of
                // the classes in the HTML, appended verbatim in file order.
                StringBuilder sbCssClasses = new StringBuilder();

                string classesSelector = BuildClassesRegexSelectorPart(html);
                if (!string.IsNullOrEmpty(classesSelector))
                {
                    // Each match is a run of selector text with no newline or brace, containing
                    // one of the class selectors, followed by a lazily matched body up to the
                    // first closing brace; Singleline lets that body span lines. With
                    // `\.ms-WPBody|\.a`, a rule such as `.ms-WPBody td { ... }` is copied.
                    Regex regex = new Regex(@"([^\n\{\}]*?(" + classesSelector + @").*?)\{\s?.+?\s?\}", RegexOptions.Singleline);
                    // The stylesheet file is read from disk on every call; it is not cached
                    // between messages.
                    string coreCssString = GetCoreCSSFileString(page);
                    MatchCollection matches = regex.Matches(coreCssString);
                    if (matches.Count > 0)
                    {
                        foreach (Match classItem in matches)
                        {
                            sbCssClasses.Append(classItem.Value);
                        }
                    }
                }

                return sbCssClasses.ToString();
            }

            /// <summary>
            /// 得到core.css
            /// </summary>
            /// <param name="page"></param>
            /// <returns></returns>
            private static string GetCoreCSSFileString(Page page)
            {
                // The layouts-relative path is passed through MakeBrowserCacheSafeLayoutsUrl,
                // whose result may carry a query string; that query is cut off so MapPath receives
                // a plain virtual path to the file.
                string layoutsCoreCssRelPath = "styles/Themable/corev4.css";
                string cssUri = SPUtility.MakeBrowserCacheSafeLayoutsUrl(layoutsCoreCssRelPath, true);
                int queryPos = cssUri.IndexOf('?');
                if (queryPos > 0)
                {
                    cssUri = cssUri.Substring(0, queryPos);
                }

                // A missing or unreadable file throws from here, and the exception reaches
                // BuildEmailContent's caller.
                using (StreamReader streamReader = File.OpenText(page.MapPath(cssUri)))
                {
                    return streamReader.ReadToEnd();
                }
            }

            /// <summary>
            /// 过验证邮件
            /// </summary>
            /// <param name="email"></param>
            /// <returns></returns>
            public static bool IsEmailAdress(string email)
            {
                bool res = false;
                if (!string.IsNullOrEmpty(email))
                {
                    string regex = @"^(?(\"")(\"".+?\""@)|(([0-9a-zA-Z]((\.(?!\.))|[-!#\$%&'\*\+/=\?\^`\{\}\|~\w])*)(?<=[0-9a-zA-Z])@))(?(\[)(\[(\d{1,3}\.){3}\d{1,3}\])|(([0-9a-zA-Z][-\w]*[0-9a-zA-Z]\.)+[a-zA-Z]{2,6}))$";
                    res = (new Regex(regex)).IsMatch(email);
                }
                return res;
            }

            /// <summary>
            /// 使html内容中的相对引用转换为绝对引用（用于html图片在邮件中显示）
            /// </summary>
            /// <param name="html"></param>
            /// <returns></returns>
            public static string MakeAbsoluteUrl(string html)
            {
                // Returns the input unchanged when it is empty or has no src or href values inside
                // img, a or link tags; only then is SPContext needed.
                string result = html;
                if (string.IsNullOrEmpty(html))
                {
                    return result;
                }
                // The lookbehind and lookahead keep the tag and the quotes out of the match, so
                // each match is just the URL value between quotes.
                Regex regex = new Regex("(?<=<(img|a|link) .*?(src|href)\\s*=\\s*[\"'])[^\"']+(?=[\"'].*?>)", RegexOptions.IgnoreCase);
                MatchCollection matches = regex.Matches(html);
                if (!(matches.Count > 0))
                {
                    return result;
                }
                SPSite site = SPContext.Current.Site;
                StringBuilder body = new StringBuilder();
                int sIndex = 0;
                // The output is rebuilt from the gaps between matches plus each possibly rewritten
                // URL, so text outside the matched values is copied exactly.
                foreach (Match m in matches)
                {
                    body.Append(html.Substring(sIndex, m.Index - sIndex));
                    string imgUrl = m.Value;
                    if (!string.IsNullOrEmpty(imgUrl))
                    {
                        if (imgUrl.StartsWith("/"))
                        {
                            imgUrl = site.MakeFullUrl(imgUrl);
                        }
                        body.Append(imgUrl);
                    }
                    // sIndex moves past the match so the next gap starts right after this URL.
                    sIndex = m.Index + m.Length;
                }
                // Copies the text after the last match.
                body.Append(html.Substring(sIndex, html.Length - sIndex));

                return body.ToString();
            }

            /// <summary>
            /// 构建html.body内容
            /// </summary>
            /// <param name="html"></param>
            /// <returns></returns>
            private static string MakeFullHtmlContent(string html, Page page)
            {
                // The style block comes before the body, and the body carries class ms-WPBody so
                // the ms-WPBody rules picked from the stylesheet apply to the whole message.
                StringBuilder result = new StringBuilder();
                result.Append("<html>");
                result.Append("<head>");
                result.Append("<style>");

                result.Append(BuildEmailCSSStyle(html, page));
                result.Append(@"</style>");
                result.Append("</head>");
                result.Append(@"<body class=""ms-WPBody"">");
                result.Append(html);
                result.Append("</body>");
                result.Append("</html>");
                return result.ToString();
            }

            /// <summary>
            /// 正常，【SPUtility.SendEmail(SPWeb web, StringDictionary properties, string body)】的别名
            /// 除的以下三个，其余四个StringDictionary内的properties属性则根据说明可选对应TO, CC, BCC, FROM, REPLY-TO, SUBJECT
            /// properties属性必须为：to、from、subject
            /// </summary>
            /// <param name="to"></param>
            /// <param name="cc"></param>
            /// <param name="bcc"></param>
            /// <param name="subject"></param>
            /// <param name="body"></param>
            /// <param name="from"></param>
            /// <param name="web"></param>
            /// <returns></returns>
            public static bool SendEmail(string to, string cc, string bcc, string subject, string body, string from, SPWeb web)
            {
                // Sends with no reply-to address.
                return SendEmail(to, cc, bcc, subject, body, from, "", web);
            }

            /// <summary>
            /// 以List<string>的方式但在标准的SPUtility.SendEmail方法中没有指定attachments，因此告诉用户更多可使用的重载
            /// </summary>
            /// <param name="listTo"></param>
            /// <param name="listCc"></param>
            /// <param name="listBcc"></param>
            /// <param name="subject"></param>
            /// <param name="body"></param>
            /// <param name="from"></param>
            /// <param name="web"></param>
            /// <returns></returns>
            public static bool SendEmail(List<string> listTo, List<string> listCc, List<string> listBcc, string subject, string body, string from, SPWeb web)
            {
                // Sends with no reply-to address and without saving the message to a store.
                return SendEmail(listTo, listCc, listBcc, subject, body, from, "", web, null);
            }

            /// <summary>
            /// 正常，【SPUtility.SendEmail(SPWeb web, StringDictionary properties, string body)】的别名
            /// 除的以下三个，其余四个StringDictionary内的properties属性则根据说明可选对应TO, CC, BCC, FROM, REPLY-TO, SUBJECT
            /// properties属性必须为：to、from、subject
            /// </summary>
            /// <param name="to"></param>
            /// <param name="cc"></param>
            /// <param name="bcc"></param>
            /// <param name="subject"></param>
            /// <param name="body"></param>
            /// <param name="from"></param>
            /// <param name="replyto"></param>
            /// <param name="web"></param>
            /// <returns></returns>
            public static bool SendEmail(string to, string cc, string bcc, string subject, string body, string from, string replyto, SPWeb web)
            {
                // Only non-empty recipients, sender and reply-to become properties, while subject
                // is always set, even when null. No SPSite is opened here; the web passed in is
                // handed to SPUtility.SendEmail inside SPSecurity's elevated block, and its
                // boolean result is returned.
                bool success = false;
                StringDictionary properties = new StringDictionary();
                if (!string.IsNullOrEmpty(to))
                {
                    properties["to"] = to;
                }
                if (!string.IsNullOrEmpty(cc))
                {
                    // Asks the WinNT provider whether the group holds the user's path; any
                    // failure along the way (unknown domain, user or group, or a non-boolean
                    // result) is swallowed so that the LDAP attempt below still runs.
                    properties["cc"] = cc;
                }
                if (!string.IsNullOrEmpty(bcc))
                {
                    properties["bcc"] = bcc;
                }
                if (!string.IsNullOrEmpty(from))
                {
                    properties["from"] = from;
                }
                if (!string.IsNullOrEmpty(replyto))
                {
                    properties["reply-to"] = replyto;
                }
                properties["subject"] = subject;
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    success = SPUtility.SendEmail(web, properties, body);
                });

                return success;
            }

            /// <summary>
            /// 更标准的发送邮件方式
            /// 发送成功的条件：只要收件/抄送/密送等其中某一个发送成功就算成功
            /// </summary>
            /// <param name="listTo"></param>
            /// <param name="listCc"></param>
            /// <param name="listBcc"></param>
            /// <param name="subject"></param>
            /// <param name="body"></param>
            /// <param name="from"></param>
            /// <param name="replyto"></param>
            /// <param name="web"></param>
            /// <returns></returns>
            public static bool SendEmail(List<string> listTo, List<string> listCc, List<string> listBcc, string subject, string body, string from, string replyto, SPWeb web, IEmailStore emailStore)
            {
                // Each list is joined with "; " and repeats removed before sending. The message is
                // stored only when SendEmail reported success, and the store receives the same
                // joined strings that were sent.
                string to = BuildEmailAddress(listTo);
                string cc = BuildEmailAddress(listCc);
                string bcc = BuildEmailAddress(listBcc);
                bool bSuccess = SendEmail(to, cc, bcc, subject, body, from, replyto, web);
                if (bSuccess && emailStore != null)
                {
                    EmailStoreImpl.SaveEmail(emailStore, web, to, cc, bcc, subject, body);
                }

                return bSuccess;
            }

            /// <summary>
            /// 使用附件发送邮件
            /// </summary>
            /// <param name="listTo"></param>用户
            /// <param name="listCc"></param>抄送
            /// <param name="listBcc"></param>密送
            /// <param name="subject"></param>主题
            /// <param name="body"></param>正文
            /// <param name="from"></param>来信状态名
            /// <param name="replyto"></param>回复附件
            /// <param name="web"></param>SPWeb
            /// <param name="attachments1">附件1，key：SPResourceId（拆分解析后）的fileName属性，value：日志显示是，要显示的文件名</param>
            /// <param name="attachments2">附件2，附件1，SPResourceId的序列化字符串集合</param>
            /// <param name="attachments3">附件3，HttpPostedFile集合</param>
            /// <returns></returns>
            public static bool SendEmail(List<string> listTo, List<string> listCc, List<string> listBcc, string subject, string body, string from, string replyto, SPWeb web,
                Dictionary<string, string> attachments1, SPObjectCollection attachments2, List<System.Web.HttpPostedFile> attachments3)
            {
                // Same as the overload below with no message store.
                return SendEmail(listTo, listCc, listBcc, subject, body, from, replyto, web,
                    attachments1, attachments2, attachments3, null);
            }

            /// <summary>
            /// 使用附件发送邮件
            /// </summary>
            /// <param name="listTo"></param>用户
            /// <param name="listCc"></param>抄送
            /// <param name="listBcc"></param>密送
            /// <param name="subject"></param>主题
            /// <param name="body"></param>正文
            /// <param name="from"></param>来信状态名
            /// <param name="replyto"></param>回复附件
            /// <param name="web"></param>SPWeb
            /// <param name="attachments1">附件1，key：SPResourceId（拆分解析后）的fileName属性，value：日志显示是，要显示的文件名</param>
            /// <param name="attachments2">附件2，附件1，SPResourceId的序列化字符串集合</param>
            /// <param name="attachments3">附件3，HttpPostedFile集合</param>
            /// <param name="emailStore">邮件保存接口实现类</param>
            /// <returns></returns>
            public static bool SendEmail(List<string> listTo, List<string> listCc, List<string> listBcc, string subject, string body, string from, string replyto, SPWeb web,
                Dictionary<string, string> attachments1, SPObjectCollection attachments2, List<System.Web.HttpPostedFile> attachments3, IEmailStore emailStore)
            {
                // Uses default SMTP settings: no explicit credentials, so the client's default
                // credentials are used, no SSL, the farm's outbound server, and the client's
                // default port and timeout.
                return SendEmail(listTo, listCc, listBcc, subject, body, from, replyto, web,
                    attachments1, attachments2, attachments3, emailStore, null, false, null, null, null);
            }

            /// <summary>
            /// 使用附件发送邮件
            /// </summary>
            /// <param name="listTo"></param>用户
            /// <param name="listCc"></param>抄送
            /// <param name="listBcc"></param>密送
            /// <param name="subject"></param>主题
            /// <param name="body"></param>正文
            /// <param name="from"></param>来信状态名
            /// <param name="replyto"></param>回复附件
            /// <param name="web"></param>SPWeb
            /// <param name="attachments1">附件1，key：SPResourceId（拆分解析后）的fileName属性，value：日志显示是，要显示的文件名</param>
            /// <param name="attachments2">附件2，附件1，SPResourceId的序列化字符串集合</param>
            /// <param name="attachments3">附件3，HttpPostedFile集合</param>
            /// <param name="emailStore">邮件保存接口实现类</param>
            /// <param name="credentials">smpt验证键</param>
            /// <param name="enableSSL">开启smpt的SSL设置，true开启</param>
            /// <param name="smtpServer">smpt服务器地址，可为空则使用默认值</param>
            /// <param name="smtpPort">smpt端口，可为空则使用默认值</param>
            /// <param name="timeout">以秒为单位的超时时间，可为空则使用默认值</param>
            /// <returns></returns>
            public static bool SendEmail(List<string> listTo, List<string> listCc, List<string> listBcc, string subject, string body, string from, string replyto, SPWeb web,
                Dictionary<string, string> attachments1, SPObjectCollection attachments2, List<System.Web.HttpPostedFile> attachments3, IEmailStore emailStore,
                ICredentialsByHost credentials, bool enableSSL, string smtpServer, int? smtpPort, int? timeout)
            {
                // Builds and sends a MailMessage directly through SmtpClient inside
                // SecurityUtility's elevated block. success becomes true only after every step,
                // including the send, has completed without throwing.
                bool success = false;
                SecurityUtility.RunWithElevatedPrivileges(delegate()
                {
                    SPAdministrationWebApplication wa = SPAdministrationWebApplication.Local;
                    // With no server given, the outbound mail server configured on the central
                    // administration web application is used.
                    if (string.IsNullOrEmpty(smtpServer))
                    {
                        smtpServer = wa.OutboundMailServiceInstance.Server.Address;
                    }
                    // The sender is chosen in order: the from argument, the current user's e-mail,
                    // the farm's configured sender address; if all are empty an exception is
                    // thrown before any message is built.
                    string emailFrom = from;
                    if (string.IsNullOrEmpty(from))
                    {
                        SPUser user = web.CurrentUser;
                        if (user != null)
                        {
                            emailFrom = user.Email;
                        }
                    }
                    if (string.IsNullOrEmpty(emailFrom))
                    {
                        emailFrom = wa.OutboundMailSenderAddress;
                    }
                    if (string.IsNullOrEmpty(emailFrom))
                    {
                        throw new Exception(@"E-mail From cannot be an empty string.");
                    }
                    using (System.Net.Mail.MailMessage message = new System.Net.Mail.MailMessage())
                    {
                        message.From = new System.Net.Mail.MailAddress(emailFrom);
                        message.Subject = subject;
                        message.Body = body;
                        message.IsBodyHtml = true;
                        Encoding encoding = null;
                        // A configured code page strictly between 0 and 65535 selects that
                        // encoding, for example 65001 gives UTF-8; 0 or an out-of-range value
                        // falls back to UTF-8. Only the body encoding is set.
                        int outboundMailCodePage = wa.OutboundMailCodePage;
                        if (0 < outboundMailCodePage && outboundMailCodePage < 65535)
                        {
                            encoding = Encoding.GetEncoding(outboundMailCodePage);
                        }
                        if (encoding == null)
                        {
                            encoding = Encoding.UTF8;
                        }
                        message.BodyEncoding = encoding;
                        if (!string.IsNullOrEmpty(replyto))
                        {
                            message.ReplyTo = new System.Net.Mail.MailAddress(replyto);
                        }
                        // Recipients are de-duplicated and comma-joined per list; empty lists add
                        // nothing, so a message can go out with only CC or BCC recipients.
                        AddEmailAddresses(message.To, listTo);
                        AddEmailAddresses(message.CC, listCc);
                        AddEmailAddresses(message.Bcc, listBcc);

                        //附件
                        List<Stream> openingStreams = new List<Stream>();
                        // The two lists record what this method opened so the finally block can
                        // release it after sending; posted-file streams are not added to them.
                        List<SPObject> bindingFiles = new List<SPObject>();
                        try
                        {
                            #region 附件1 - Dictionary<string, string>
                            if (attachments1 != null && 0 < attachments1.Count)
                            {
                                foreach (KeyValuePair<string, string> attachment1 in attachments1)
                                {
                                    // The key is a file path resolved against the passed web, and
                                    // the value is the file name shown on the attachment.
                                    string attachmentPath = attachment1.Key;
                                    SPFile file = web.GetFile(attachmentPath);
                                    if (file != null)
                                    {
                                        Stream stream = file.OpenBinaryStream();
                                        openingStreams.Add(stream);//使用后释放
                                        System.Net.Mail.Attachment mailAttachment1 = new System.Net.Mail.Attachment(stream, attachment1.Value);
                                        message.Attachments.Add(mailAttachment1);
                                    }
                                }
                            }
                            #endregion

                            #region 附件2 - SPObjectCollection
                            if (attachments2 != null && 0 < attachments2.Count)
                            {
                                foreach (string attachmentKey in attachments2)
                                {
                                    // Each entry is a serialized string turned back into an
                                    // SPObject; entries that report themselves invalid are skipped
                                    // without error.
                                    SPObject spObject = SPObject.Deserialize(attachmentKey);
                                    if (spObject.IsValide)
                                    {
                                        SPFile spFile = spObject.File;

                                        Stream stream = spObject.File.OpenBinaryStream();
                                        openingStreams.Add(stream);//使用后释放
                                        bindingFiles.Add(spObject);//使用后释放
                                        System.Net.Mail.Attachment mailAttachment2 = new System.Net.Mail.Attachment(stream, spFile.Name);
                                        message.Attachments.Add(mailAttachment2);
                                    }
                                }
                            }
                            #endregion

                            #region 附件3 - List<System.Web.HttpPostedFile>
                            if (attachments3 != null && 0 < attachments3.Count)
                            {
                                foreach (System.Web.HttpPostedFile attachment3 in attachments3)
                                {
                                    // Browsers may send a full client path as the file name, so it
                                    // is cut to the part after the last slash or backslash:
                                    // "C:\docs\a.txt" becomes "a.txt".
                                    var filename = Url.GetFileNameFromURL(attachment3.FileName);
                                    // The posted file's InputStream is attached from its current
                                    // position.
                                    System.Net.Mail.Attachment mailAttachment3 = new System.Net.Mail.Attachment(attachment3.InputStream, filename);
                                    message.Attachments.Add(mailAttachment3);
                                }
                            }
                            #endregion

                            System.Net.Mail.SmtpClient smtpClient = new System.Net.Mail.SmtpClient(smtpServer);
                            if (credentials == null)
                            {
                                // Without explicit credentials the client uses the default
                                // credentials of the identity running the elevated block.
                                smtpClient.UseDefaultCredentials = true;
                            }
                            else
                            {
                                smtpClient.Credentials = credentials;
                            }
                            // EnableSsl is assigned only when true; otherwise the client keeps its
                            // default.
                            if (enableSSL)
                            {
                                smtpClient.EnableSsl = enableSSL;
                            }
                            if (smtpPort.HasValue)
                            {
                                smtpClient.Port = smtpPort.Value;
                            }
                            if (timeout.HasValue)
                            {
                                // timeout is in seconds and SmtpClient wants milliseconds, so 30
                                // becomes 30000; values of 2,147,484 or more do not fit in an int
                                // after multiplying.
                                smtpClient.Timeout = timeout.Value * 1000;
                            }
                            // Send throws on failure, which skips the store below and still runs
                            // the finally block.
                            smtpClient.Send(message);

                            //发送成功，保存起来
                            if (emailStore != null)
                            {
                                // Saving happens before the finally block, while attachment
                                // streams are still open, so the store can still read the full
                                // message.
                                EmailStoreImpl.SaveEmail(emailStore, web, message);
                            }
                        }
                        finally
                        {
                            // Runs after a successful send and after a failure alike, releasing
                            // SPObjects and then opened streams in reverse order of creation; the
                            // MailMessage itself is disposed afterwards by its using statement.
                            for (var n = bindingFiles.Count - 1; n >= 0; n--)
                            {
                                bindingFiles[n].Dispose();
                            }
                            for (var n = openingStreams.Count - 1; n >= 0; n--)
                            {
                                openingStreams[n].Dispose();
                            }
                        }
                    }
                    success = true;
                });

                return success;
            }
        }

        /// <summary>
        /// 计算列之间的运算公式处理
        /// </summary>
        public static class Formula
        {
            /// <summary>
            /// 给计算表达式添加=号
            /// </summary>
            /// <param name="formula"></param>
            /// <returns></returns>
            public static string CheckFormula(string formula)
            {
                // Trims the formula and ensures a leading "=": " A+B " becomes "=A+B" and "=A" is
                // left as is. Null, empty or whitespace-only input gives "".
                string result = "";
                if (!string.IsNullOrEmpty(formula))
                {
                    result = formula.Trim();
                }
                if (!string.IsNullOrEmpty(result) && !result.StartsWith("="))
                {
                    result = "=" + result;
                }
                return result;
            }
        }

        /// <summary>
        /// SharePoint中的列表/日历/任务/时间轴，等视图相关的一些处理
        /// </summary>
        public static class ListView
        {
            /// <summary>
            /// 功能：获得当前 SPView 的字段(该函数获得日历页面中需要显示的字段)
            /// </summary>
            /// <param name="view"></param>
            /// <returns>string[]</returns>
            public static string[] BuildCalendarColumns(SPView view)
            {
                // Defaults are used for any role the view does not map: Title for the three title
                // roles, Location for both location roles, EventDate and EndDate for the dates.
                string strTitleColName = "Title";
                string strWeekTitleColName = "Title";
                string strDayTitleColName = "Title";
                string strWeekLocationColName = "Location";
                string strDayLocationColName = "Location";

                // ViewData is a fragment with sibling FieldRef elements, so it is wrapped in one
                // root element to form a single XML document; a null ViewData gives an empty root.
                XmlTextReader reader = new XmlTextReader(new StringReader("<ViewData>" + view.ViewData + "</ViewData>"));
                while (reader.Read())
                {
                    // Every FieldRef with a Type attribute is checked against the five calendar
                    // roles case-insensitively; when a role appears twice the later Name wins, and
                    // a FieldRef with the role but no Name sets that role to null.
                    if (String.Compare(reader.LocalName, "FieldRef", true, CultureInfo.InvariantCulture) == 0)
                    {
                        string strType = reader.GetAttribute("Type");
                        if (!string.IsNullOrEmpty(strType))
                        {
                            if (String.Compare(strType, "CalendarMonthTitle", true, CultureInfo.InvariantCulture) == 0)
                                strTitleColName = reader.GetAttribute("Name");
                            if (String.Compare(strType, "CalendarWeekTitle", true, CultureInfo.InvariantCulture) == 0)
                                strWeekTitleColName = reader.GetAttribute("Name");
                            if (String.Compare(strType, "CalendarWeekLocation", true, CultureInfo.InvariantCulture) == 0)
                                strWeekLocationColName = reader.GetAttribute("Name");
                            if (String.Compare(strType, "CalendarDayTitle", true, CultureInfo.InvariantCulture) == 0)
                                strDayTitleColName = reader.GetAttribute("Name");
                            if (String.Compare(strType, "CalendarDayLocation", true, CultureInfo.InvariantCulture) == 0)
                                strDayLocationColName = reader.GetAttribute("Name");
                        }
                    }
                }

                SPViewFieldCollection fields = view.ViewFields;
                // The date columns come from the view's field list by position: with 2 fields the
                // start is fields[0] and the end stays "EndDate"; with 3 or more the end is
                // fields[1]; with 0 or 1 both defaults are kept.
                string strDateColName = fields.Count > 1 ? fields[0] : "EventDate";
                string strEndDateColName = fields.Count > 2 ? fields[1] : "EndDate";

                // Callers read the result by position: month title, week title, day title, week
                // location, day location, start date, end date.
                return new string[] { strTitleColName, strWeekTitleColName, strDayTitleColName, strWeekLocationColName, strDayLocationColName, strDateColName, strEndDateColName };
            }

            /// <summary>
            /// 功能：获得当前 SPView 的字段(该函数获得甘特图中需要显示的字段)
            /// </summary>
            /// <param name="view"></param>
            /// <returns>string[]</returns>
            public static string[] BuildGanttColumns(SPView view)
            {
                // Result order is title, start date, end date, percent complete.
                string strGanttTitle, strGanttStartDate, strGanttEndDate, strGanttPercentComplete;

                BuildGanttColumns(view, out strGanttTitle, out strGanttStartDate, out strGanttEndDate, out strGanttPercentComplete);

                return new string[] { strGanttTitle, strGanttStartDate, strGanttEndDate, strGanttPercentComplete };
            }

            /// <summary>
            /// 功能：获得当前 SPView 的字段(该函数获得甘特图中需要显示的字段)
            /// </summary>
            /// <param name="view">SPView</param>
            /// <param name="GanttTitle">out</param>
            /// <param name="GanttStartDate">out</param>
            /// <param name="GanttEndDate">out</param>
            /// <param name="GanttPercentComplete">out</param>
            public static void BuildGanttColumns(SPView view, out string GanttTitle, out string GanttStartDate, out string GanttEndDate, out string GanttPercentComplete)
            {
                // Unlike the calendar version, unmapped roles stay "" rather than getting default
                // column names.
                XmlTextReader reader = new XmlTextReader(new StringReader("<ViewData>" + view.ViewData + "</ViewData>"));
                GanttTitle = "";
                GanttStartDate = "";
                GanttEndDate = "";
                GanttPercentComplete = "";
                while (reader.Read())
                {
                    // Role matching is case-insensitive and a later FieldRef with the same role
                    // overwrites an earlier one.
                    if (String.Compare(reader.LocalName, "FieldRef", true, CultureInfo.InvariantCulture) == 0)
                    {
                        string type = reader.GetAttribute("Type");
                        if (!string.IsNullOrEmpty(type))
                        {
                            if (String.Compare(type, "GanttTitle", true, CultureInfo.InvariantCulture) == 0)
                                GanttTitle = reader.GetAttribute("Name");
                            if (String.Compare(type, "GanttStartDate", true, CultureInfo.InvariantCulture) == 0)
                                GanttStartDate = reader.GetAttribute("Name");
                            if (String.Compare(type, "GanttEndDate", true, CultureInfo.InvariantCulture) == 0)
                                GanttEndDate = reader.GetAttribute("Name");
                            if (String.Compare(type, "GanttPercentComplete", true, CultureInfo.InvariantCulture) == 0)
                                GanttPercentComplete = reader.GetAttribute("Name");
                        }
                    }
                }
            }

            /// <summary>
            /// 遍历父容器（一般为PlaceHolderMain）内的所有SPWebPart
            /// </summary>
            /// <param name="parent"></param>
            /// <param name="handler"></param>
            public static void GoToAllDataFormWebPart(Control parent, DataFormWebPartHandler handler)
            {
                // DataFormWebPart instances under parent are gathered by ControlUtility and each
                // one bound to a list is passed to the handler with that list.
                List<DataFormWebPart> children = ControlUtility.GetChildControlsByType<DataFormWebPart>(parent,
                                                                                                            new Type[]
                                                                                                                {
                                                                                                                    typeof (
                                                                                                                        WebPart)
                                                                                                                });
                for (int n = 0; n < children.Count; n++)
                {
                    DataFormWebPart dataWebpart = children[n];

                    Type type = dataWebpart.GetType();
                    // Exact type comparison: only plain DataFormWebPart and ListFormWebPart
                    // instances are handled, and other classes derived from DataFormWebPart are
                    // skipped.
                    if (type == typeof(DataFormWebPart) || type == typeof(ListFormWebPart)) //DataView/ListForm
                    {
                        //webpart为表单/视图
                        SPList dataList = null;
                        // A web part is handled only when its DataSource is an SPDataSource that
                        // resolves to a list. The handler is called without exception handling, so
                        // a throw stops the walk.
                        if (dataWebpart.DataSource is SPDataSource)
                        {
                            dataList = ((SPDataSource)dataWebpart.DataSource).List;
                        }
                        if (dataList != null)
                        {
                            handler(dataWebpart, dataList);
                        }
                    }
                }
            }

            /// <summary>
            /// 遍历父容器（一般为PlaceHolderMain）内的所有SPWebPart
            /// </summary>
            /// <param name="parent"></param>
            /// <param name="handler"></param>
            public static void GoToAllListViewWebPart(Control parent, ListViewWebPartHandler handler)
            {
                // Each web part goes through RunListViewWebPartHandler, which wraps the handler
                // call for that part in TryCatch.RunWithoutException.
                List<ListViewWebPart> children = ControlUtility.GetChildControlsByType<ListViewWebPart>(parent,
                                                                                                            new Type[]
                                                                                                                {
                                                                                                                    typeof (
                                                                                                                        WebPart)
                                                                                                                });
                for (int n = 0; n < children.Count; n++)
                {
                    ListViewWebPart webpart = children[n];
                    RunListViewWebPartHandler(webpart, handler);
                }
            }

            /// <summary>
            /// 遍历父容器（一般为PlaceHolderMain）内的所有SPWebPart
            /// </summary>
            /// <param name="parent"></param>
            /// <param name="handler"></param>
            public static void GoToAllXsltListViewWebPart(Control parent, XsltListViewWebPartHandler handler)
            {
                // Same walk as GoToAllListViewWebPart for XSLT list view web parts, each through
                // RunXsltListViewWebPartHandler.
                List<BaseXsltListWebPart> children = ControlUtility.GetChildControlsByType<BaseXsltListWebPart>(parent,
                                                                                                            new Type[]
                                                                                                                {
                                                                                                                    typeof (
                                                                                                                        WebPart)
                                                                                                                });
                for (int n = 0; n < children.Count; n++)
                {
                    BaseXsltListWebPart webpart = children[n];
                    RunXsltListViewWebPartHandler(webpart, handler);
                }
            }

            /// <summary>
            /// 是否数据库视图模式
            /// </summary>
            /// <param name="webpart"></param>
            /// <returns></returns>
            public static bool IsInDatabaseMode(ListViewWebPart webpart)
            {
                // Grid is the datasheet view type.
                return webpart.ViewType == ViewType.Grid;
            }

            /// <summary>
            /// 判断当前数据是不是处于数据表视图状态
            /// </summary>
            /// <param name="view"></param>
            /// <param name="queryString"></param>
            /// <returns></returns>
            public static bool IsInDatabaseMode(SPView view, System.Collections.Specialized.NameValueCollection queryString)
            {
                // True only when ShowInGrid is "true" in any letter case and the View parameter
                // parses as a GUID equal to this view's ID; a View value that is not a GUID throws
                // inside the wrapped delegate and leaves res false.
                bool res = false;
                string showInGrid = queryString["ShowInGrid"];
                if (!string.IsNullOrEmpty(showInGrid) && showInGrid.Equals("true", StringComparison.InvariantCultureIgnoreCase))
                {
                    TryCatch.RunWithoutException(() =>
                    {
                        string viewStr = queryString["View"];
                        if (!string.IsNullOrEmpty(viewStr))
                        {
                            res = new Guid(viewStr).Equals(view.ID);
                        }
                    });
                }
                return res;
            }

            /// <summary>
            /// 执行handler(webpart)，一般配合GoToAllListViewWebPart函数使用
            /// </summary>
            /// <param name="webpart"></param>
            /// <param name="handler"></param>
            private static void RunListViewWebPartHandler(ListViewWebPart webpart, ListViewWebPartHandler handler)
            {
                // Hidden web parts are skipped. The web part's web is opened by ID, falling back
                // to the current web when WebId is empty, and the list and view are read there so
                // a part showing another web's list gets that web's objects.
                TryCatch.RunWithoutException(() =>
                {
                    if (!webpart.Hidden)
                    {
                        SPContext context = SPContext.Current;
                        SPSite site = context.Site;
                        SPWeb web = context.Web;

                        Guid webId;
                        if (Guid.Empty.Equals(webpart.WebId))
                        {
                            webId = web.ID;
                        }
                        else
                        {
                            webId = webpart.WebId;
                        }
                        //取到原地址的网站，修正当前webpart在其他站点时的状态
                        if (!string.IsNullOrEmpty(webpart.ListName)
                            && !string.IsNullOrEmpty(webpart.ViewGuid))
                        {
                            // The opened web is disposed as soon as the handler returns, so the
                            // handler must not keep the web, list or view for later use.
                            using (SPWeb webpartWeb = site.OpenWeb(webId))
                            {
                                SPList list = webpartWeb.Lists[new Guid(webpart.ListName)];

                                SPView view = list.Views[new Guid(webpart.ViewGuid)];

                                handler(webpart, webpartWeb, list, view);
                            }
                        }
                    }
                });
            }

            /// <summary>
            /// 执行handler(webpart)，一般配合GoToAllXsltListViewWebPart函数使用
            /// </summary>
            /// <param name="webpart"></param>
            /// <param name="handler"></param>
            public static void RunXsltListViewWebPartHandler(BaseXsltListWebPart webpart, XsltListViewWebPartHandler handler)
            {
                // Same steps as RunListViewWebPartHandler, except that the list is identified by
                // the ListId GUID property instead of a parsed string.
                TryCatch.RunWithoutException(() =>
                {
                    if (!webpart.Hidden)
                    {
                        SPContext context = SPContext.Current;
                        SPSite site = context.Site;
                        SPWeb web = context.Web;

                        Guid webId;
                        if (Guid.Empty.Equals(webpart.WebId))
                        {
                            webId = web.ID;
                        }
                        else
                        {
                            webId = webpart.WebId;
                        }

                        //取到原地址的网站，修正当前webpart在其他站点时的状态
                        if (!Guid.Empty.Equals(webpart.ListId)
                            && !string.IsNullOrEmpty(webpart.ViewGuid))
                        {
                            // Disposed after the handler returns; the handler must not keep the
                            // web, list or view it receives.
                            using (SPWeb webpartWeb = site.OpenWeb(webId))
                            {
                                SPList list = webpartWeb.Lists[webpart.ListId];

                                SPView view = list.Views[new Guid(webpart.ViewGuid)];

                                handler(webpart, webpartWeb, list, view);
                            }
                        }
                    }
                });
            }

            /// <summary>
            /// Receives a form or data-view web part and the list its SPDataSource is bound to.
            /// </summary>
            public delegate void DataFormWebPartHandler(DataFormWebPart webpart, SPList list);

            /// <summary>
            /// Receives a visible list view web part with the web, list and view it displays; the
            /// web is disposed after the call.
            /// </summary>
            public delegate void ListViewWebPartHandler(ListViewWebPart webpart, SPWeb web, SPList list, SPView view);

            /// <summary>
            /// Receives a visible XSLT list view web part with the web, list and view it displays;
            /// the web is disposed after the call.
            /// </summary>
            public delegate void XsltListViewWebPartHandler(BaseXsltListWebPart webpart, SPWeb web, SPList list, SPView view);
        }

        /// <summary>
        /// Url相关通用工具
        /// </summary>
        public static class Url
        {
            /// <summary>
            /// Both separators are searched so that Windows-style client paths from uploads split
            /// as well as URLs.
            /// </summary>
            private static readonly char[] c_achSlashes = new char[] { '\\', '/' };

            /// <summary>
            /// 类似SPWeb.Join()方法
            /// </summary>
            /// <param name="baseUrlPath"></param>
            /// <param name="url"></param>
            /// <returns></returns>
            public static string CombineUrl(string baseUrlPath, string url)
            {
                // Guarantees exactly one slash at the join for the usual cases: "a/" + "/b", "a" +
                // "b" and "a/" + "b" all give "a/b". Null parts count as empty, so two empty parts
                // give "/". Only one slash on each side is considered.
                if (string.IsNullOrEmpty(baseUrlPath))
                {
                    baseUrlPath = "";
                }
                if (string.IsNullOrEmpty(url))
                {
                    url = "";
                }

                bool isBaseEndsWith = baseUrlPath.EndsWith(@"/");
                bool isUrlStartsWith = url.StartsWith(@"/");
                if (isBaseEndsWith && isUrlStartsWith)
                {
                    return baseUrlPath + url.Substring(1);
                }
                if (!isBaseEndsWith && !isUrlStartsWith)
                {
                    return baseUrlPath + @"/" + url;
                }
                return baseUrlPath + url;
            }

            /// <summary>
            /// 这个函数是给给要在URL后面追加查询字符串用的，如果字符串没以/结尾
            /// </summary>
            /// <param name="url"></param>
            /// <returns></returns>
            public static string EnsureEndsWithPathSeparator(string url)
            {
                return (!string.IsNullOrEmpty(url) && url.EndsWith(@"/", StringComparison.OrdinalIgnoreCase)) ? url : url + @"/";
            }

            /// <summary>相对路径转换成绝对路径</summary>
            /// <param name="url">/xxx</param>
            /// <returns>http://xx/xxx</returns>
            public static string GetAbsoluteUrl(string url)
            {
                // Uses the current request's site, so an SPContext is required.
                return GetAbsoluteUrl(url, SPContext.Current.Site);
            }

            public static string GetAbsoluteUrl(string url, SPSite site)
            {
                Uri uri;
                // An URL that is already absolute is returned unchanged; anything else is expanded
                // by the site's MakeFullUrl.
                if (Uri.TryCreate(url, UriKind.Absolute, out uri))
                {
                    return url;
                }
                return site.MakeFullUrl(url);
            }

            /// <summary>
            /// 类似【SPWeb.MakeFullUrl(string)】，要使用SPSite对象可以调用更准确的重载
            /// </summary>
            /// <param name="serverRelativeUrl"></param>
            /// <param name="request"></param>
            /// <returns></returns>
            public static string GetAbsoluteUrl(string serverRelativeUrl, HttpRequest request)
            {
                // Empty input throws. With a request context the site-based overload is used;
                // otherwise the base is taken from the request URL up to and including the slash
                // before "/_layouts/".
                if (string.IsNullOrEmpty(serverRelativeUrl))
                {
                    throw new ArgumentNullException("serverRelativeUrl");
                }
                var context = SPContext.Current;
                if (context != null && context.Site != null)
                {
                    return GetAbsoluteUrl(serverRelativeUrl, context.Site);
                }

                // fallback to less accurate method
                const string layouts = @"/_layouts/";
                string url = request.Url.AbsoluteUri;
                int pos = url.IndexOf(layouts, StringComparison.InvariantCultureIgnoreCase);
                // A request URL without "/_layouts/" gives no base to work from, so
                // NotSupportedException is thrown.
                if (-1 == pos)
                {
                    throw new NotSupportedException("GetAbsoluteUrl()");
                }
                return SPUrlUtility.CombineUrl(url.Substring(0, pos + 1), serverRelativeUrl);
            }

            /// <summary>
            /// 获取文件后缀名
            /// </summary>
            /// <param name="fileName"></param>
            /// <returns></returns>
            public static string GetFileExtension(string fileName)
            {
                // Returns the text after the last dot in lower case: "Report.PDF" gives "pdf". No
                // dot, or a trailing dot, gives ""; ".bashrc" gives "bashrc".
                string result = "";
                if (!string.IsNullOrEmpty(fileName))
                {
                    int dot = fileName.LastIndexOf('.') + 1;
                    if (0 < dot && dot < fileName.Length)
                    {
                        result = fileName.Substring(dot).ToLowerInvariant();
                    }
                }
                return result;
            }

            /// <summary>
            /// 获取虚拟路径数组中以/分割的最后一个文件名
            /// </summary>
            /// <param name="path"></param>
            /// <returns></returns>
            public static string GetFileNameFromURL(string path)
            {
                // Returns the text after the last slash or backslash: "/sites/a/b.docx" gives
                // "b.docx". Because pos must be greater than 0, a path whose only slash is its
                // first character, such as "/a.txt", is returned unchanged, as is a path with no
                // slash.
                string result = "";
                if (!string.IsNullOrEmpty(path))
                {
                    int pos = path.LastIndexOfAny(c_achSlashes);
                    result = (pos > 0) ? path.Substring(pos + 1) : path;
                }
                return result;
            }

            /// <summary>
            /// 获取虚拟路径数组中以/分割的最后一个/后的地址
            /// </summary>
            /// <param name="path"></param>
            /// <returns></returns>
            public static string GetFilePathFromURL(string path)
            {
                // Keeps everything up to and including the last slash or backslash:
                // "/sites/a/b.docx" gives "/sites/a/". A path with no slash, or only a leading
                // one, is returned whole.
                string result = "";
                if (!string.IsNullOrEmpty(path))
                {
                    int pos = path.LastIndexOfAny(c_achSlashes);
                    result = (pos > 0) ? path.Substring(0, pos + 1) : path;
                }
                return result;
            }

            /// <summary>
            /// 获取文档的路径地址
            /// </summary>
            /// <param name="file"></param>
            /// <returns></returns>
            public static string GetIconUrl(SPFile file)
            {
                // The icon is chosen from the file's URL and ProgID and returned as a
                // server-relative path under /_layouts/images/.
                SPWeb parentWeb = file.ParentFolder.ParentWeb;
                string progId = string.Empty;
                try
                {
                    // Reading ProgID can throw SPException when the file's properties cannot be
                    // read; the icon is then chosen from the file name alone.
                    progId = (file.ProgID == null) ? string.Empty : file.ProgID;
                }
                catch (SPException)
                {
                    //如果此文件无法访问file.properties属性会出现异常
                    progId = string.Empty;
                }
                return SPUrlUtility.CombineUrl(@"/_layouts/images/", SPUtility.MapToIcon(parentWeb, file.ServerRelativeUrl, progId));
            }

            /// <summary>
            /// 获取文档的路径地址
            /// </summary>
            /// <param name="web"></param>
            /// <param name="fileName"></param>
            /// <returns></returns>
            public static string GetIconUrl(SPWeb web, string fileName)
            {
                // Chooses the icon from the file name only, with no ProgID.
                return SPUrlUtility.CombineUrl(@"/_layouts/images/", SPUtility.MapToIcon(web, fileName, ""));
            }

            /// <summary>
            /// 根据列表地址建立一个新增View的地址
            /// </summary>
            /// <param name="item"></param>
            /// <param name="pageType"></param>
            /// <returns></returns>
            public static string GetItemFormFullUrl(SPListItem item, PAGETYPE pageType)
            {
                // Produces a server-relative form URL for the item's own web and list, ending in
                // its ID.
                return GetItemFormFullUrl(item.Web, item.ParentList, item.ID.ToString(CultureInfo.CurrentCulture), pageType, true);
            }

            /// <summary>
            /// 根据列表地址建立一个新增View的地址
            /// </summary>
            /// <param name="list"></param>
            /// <param name="itemId"></param>
            /// <param name="pageType"></param>
            /// <returns></returns>
            public static string GetItemFormFullUrl(SPList list, int itemId, PAGETYPE pageType)
            {
                // Always server-relative, using the list's parent web.
                return GetItemFormFullUrl(list, itemId.ToString(CultureInfo.CurrentCulture), pageType, true);
            }

            /// <summary>
            /// 根据列表地址建立一个新增View的地址
            /// </summary>
            /// <param name="list"></param>
            /// <param name="itemId"></param>
            /// <param name="pageType"></param>
            /// <param name="serverRelative"></param>
            /// <returns></returns>
            public static string GetItemFormFullUrl(SPList list, string itemId, PAGETYPE pageType, bool serverRelative)
            {
                return GetItemFormFullUrl(list.ParentWeb, list, itemId, pageType, serverRelative);
            }

            /// <summary>
            /// 根据列表地址建立一个新增View的地址
            /// </summary>
            /// <param name="web"></param>
            /// <param name="list"></param>
            /// <param name="itemId"></param>
            /// <param name="pageType"></param>
            /// <param name="bServerRelative"></param>
            /// <returns></returns>
            private static string GetItemFormFullUrl(SPWeb web, SPList list, string itemId, PAGETYPE pageType, bool bServerRelative)
            {
                // The ID is appended with "&" when the form URL already has a query string and "?"
                // otherwise: "/sites/a/Lists/T/DispForm.aspx" becomes ".../DispForm.aspx?ID=5",
                // while the listform.aspx fallback gets "&ID=5".
                string url = GetListFormUrl(web, list, pageType, bServerRelative);
                string separator = (url.IndexOf(@"?") > 0 ? @"&" : @"?");
                return url + string.Format(@"{0}ID={1}", separator, itemId);
            }

            /// <summary>
            /// 根据一个列表页面的默认View地址加上PageType，这个函数不会添加Source查寻地址，如果要添加Source负参数
            /// 需要客户端自行添加
            /// </summary>
            /// <param name="web"></param>
            /// <param name="list"></param>
            /// <param name="pageType"></param>
            /// <param name="bServerRelative"></param>
            /// <returns></returns>
            public static string GetListFormUrl(SPWeb web, SPList list, PAGETYPE pageType, bool bServerRelative)
            {
                // Uses the list's default form of that page type when it has one; otherwise builds
                // a generic listform.aspx URL carrying the numeric page type and the list ID as an
                // upper-case braced GUID. The result is combined with the web's server-relative or
                // absolute URL, and no Source parameter is added.
                string url = "";
                SPForm formDefault = list.Forms[pageType];
                if (formDefault != null)
                {
                    url = formDefault.Url;
                }
                else
                {
                    url = string.Format(@"/_layouts/listform.aspx?PageType={0}&ListId={1}", (int)pageType, list.ID.ToString("B").ToUpper(CultureInfo.InvariantCulture));
                }
                string serverUrl = bServerRelative ? web.ServerRelativeUrl : web.Url;
                return SPUrlUtility.CombineUrl(serverUrl, url);
            }

            /// <summary>
            /// 将当前请求重定向到网站集设置界面
            /// </summary>
            /// <param name="context"></param>
            public static void RedirectToWebSettingsPage(HttpContext context)
            {
                // Redirects to settings.aspx relative to the layouts folder, letting SPUtility use
                // a Source parameter and check the URL.
                SPUtility.Redirect("settings.aspx", SPRedirectFlags.RelativeToLayoutsPage | SPRedirectFlags.UseSource | SPRedirectFlags.CheckUrl,
                                   context);
            }

            /// <summary>
            /// 删除URL中的参数
            /// </summary>
            /// <param name="url"></param>
            /// <param name="queryKey"></param>
            /// <returns></returns>
            public static string RemoveQueryParameter(string url, string queryKey)
            {
                // Removes the first occurrence of queryKey, matched case-insensitively only when
                // directly preceded by "?" or "&" and followed by "=", so "k" does not match
                // "kk=". Null or empty arguments, or a missing key, return url unchanged.
                if (!string.IsNullOrEmpty(url) && !string.IsNullOrEmpty(queryKey))
                {
                    int pos = url.IndexOf("?" + queryKey + "=", StringComparison.InvariantCultureIgnoreCase);
                    if (-1 == pos)
                    {
                        pos = url.IndexOf("&" + queryKey + "=", StringComparison.InvariantCultureIgnoreCase);
                    }

                    if (-1 == pos)
                    {
                        return url;
                    }
                    else
                    {
                        int nextPos = url.IndexOf("&", pos + 1);
                        // Last parameter: everything from its "?" or "&" is cut, so
                        // "a.aspx?x=1&k=2" without k gives "a.aspx?x=1", and "a.aspx?k=2" gives
                        // "a.aspx".
                        if (-1 == nextPos)
                        {
                            url = url.Substring(0, pos);
                            return url;
                        }
                        else
                        {
                            // Keeps the separator before the key and the text after the next "&":
                            // "a.aspx?k=2&x=1" gives "a.aspx?x=1", and "?x=1&k=2&y=3" gives
                            // "?x=1&y=3".
                            url = url.Substring(0, pos + 1) + url.Substring(nextPos + 1);
                        }
                    }
                }
                return url;
            }
        }

        /// <summary>
        /// Decides whether a login is named directly in, or belongs through a group to, account
        /// strings, checking SharePoint site groups and optionally Windows directory groups.
        /// </summary>
        public static class User
        {
            /// <summary>
            /// 判断当前的登录用户是否被包含在字串数组的任何一个字符串中
            /// </summary>
            /// <param name="loginUserName"></param>
            /// <param name="accounts"></param>
            /// <param name="web"></param>
            /// <returns></returns>
            public static UserIncludedType GetUserIncludedType(string loginUserName, List<string> accounts, SPWeb web)
            {
                // Same test with directory groups included.
                return GetUserIncludedType(loginUserName, accounts, web, true);
            }

            /// <summary>
            /// 判断当前的登录用户是否被包含在字串数组的任何一个字符串中
            /// </summary>
            /// <param name="loginUserName"></param>
            /// <param name="accounts"></param>
            /// <param name="web"></param>
            /// <param name="includeADGroup"></param>
            /// <returns></returns>
            public static UserIncludedType GetUserIncludedType(string loginUserName, List<string> accounts, SPWeb web, bool includeADGroup)
            {
                // Keeps the largest underlying value of UserIncludedType seen over all entries and
                // returns as soon as AsUser is reached. A null or empty list, or an empty login,
                // gives None.
                UserIncludedType result = UserIncludedType.None;
                if (accounts != null && 0 < accounts.Count && !string.IsNullOrEmpty(loginUserName))
                {
                    for (int n = 0; n < accounts.Count; n++)
                    {
                        string userOrGroup = accounts[n];
                        result = (UserIncludedType)Math.Max((int)GetUserIncludedType(loginUserName, userOrGroup, web,
                                                                                      includeADGroup), (int)result);
                        if (result == UserIncludedType.AsUser)
                        {
                            return result;
                        }
                    }
                }
                return result;
            }

            /// <summary>
            /// 判断当前的登录用户是否被包含在字符串中
            /// </summary>
            /// <param name="loginUserName"></param>
            /// <param name="userOrGroup"></param>
            /// <param name="currentWeb"></param>
            /// <returns></returns>
            private static UserIncludedType GetUserIncludedType(string loginUserName, string userOrGroup, SPWeb currentWeb, bool includeADGroup)
            {
                // Checks in order: exact login match, SharePoint site group of that name,
                // directory group expansion through SharePoint, then the WinNT and LDAP directory
                // providers; the first positive answer is returned.
                if (!string.IsNullOrEmpty(userOrGroup) && !string.IsNullOrEmpty(loginUserName))
                {
                    if (userOrGroup.Equals(loginUserName, StringComparison.InvariantCultureIgnoreCase))
                    {
                        return UserIncludedType.AsUser;
                    }
                    SPUser currentlogonUser = currentWeb.CurrentUser;
                    // Every group check needs a current user on the web; without one, for example
                    // on an anonymous request, the result is None even for directory groups.
                    if (currentlogonUser != null)
                    {
                        // Group names are matched exactly and case-sensitively among the site
                        // collection's groups.
                        SPGroup siteGroup = Utility.GetGroupByName(currentWeb, userOrGroup);
                        if (siteGroup != null)
                        {
                            // When the login is the current user's, the group's own
                            // ContainsCurrentUser is used; for any other login the user is looked
                            // up in AllUsers and their groups are searched by the same name.
                            if (currentlogonUser.LoginName.Equals(loginUserName, StringComparison.InvariantCultureIgnoreCase))
                            {
                                if (siteGroup.ContainsCurrentUser)
                                {
                                    return UserIncludedType.InGroup;
                                }
                            }
                            else
                            {
                                SPUser user = Utility.GetUserByLogin(currentWeb.AllUsers, loginUserName);
                                if (user != null && Utility.GetGroupByName(user.Groups, siteGroup.Name) != null)
                                {
                                    return UserIncludedType.InGroup;
                                }
                            }
                        }

                        // Directory checks also run when a SharePoint group of that name existed
                        // but did not include the user.
                        if (includeADGroup) //判断是否ActiveDirectory组
                        {
                            bool inADGroup = false;
                            bool reachedMax = false;
                            try
                            {
                                // Any failure of the SharePoint-based expansion counts as not a
                                // member, and reachedMax is not read, so a truncated expansion is
                                // treated like a complete one.
                                inADGroup = IsUserInADGroup(currentWeb, userOrGroup, loginUserName, out reachedMax);
                            }
                            catch
                            {
                            }

                            if (inADGroup)
                            {
                                return UserIncludedType.InGroup;
                            }

                            // The directory look-ups below need a "domain\name" login; any
                            // other login is in no directory group.
                            if (loginUserName.IndexOf('\\') == -1)
                            {
                                return UserIncludedType.None;
                            }
                            string domain = loginUserName.Split('\\')[0];
                            string name = loginUserName.Split('\\')[1];

                            // A group given as "DOMAIN\Sales" is looked up as "Sales" in the
                            // user's domain, not the domain named in the group string.
                            string groupName = userOrGroup.IndexOf('\\') != -1
                                                   ? userOrGroup.Split('\\')[1]
                                                   : userOrGroup;

                            try
                            {
                                // The stacked using statements dispose the group, user and domain
                                // entries in reverse order even when the check throws.
                                using (DirectoryEntry entry = new DirectoryEntry("WinNT://" + domain))
                                using (DirectoryEntry userEntry = entry.Children.Find(name, "user"))
                                using (DirectoryEntry sharepointAdGroup = entry.Children.Find(groupName, "group"))
                                {
                                    if ((bool)sharepointAdGroup.Invoke("IsMember", new object[] { userEntry.Path.ToString() }))
                                    {
                                        return UserIncludedType.InGroup;
                                    }
                                }
                            }
                            catch
                            {
                            }

                            try
                            {
                                // Same membership test through the LDAP provider, reached only
                                // when the WinNT attempt did not return InGroup; its failures are
                                // swallowed too, leaving the result None.
                                using (DirectoryEntry entry = new DirectoryEntry("LDAP://" + domain))
                                using (DirectoryEntry userEntry = entry.Children.Find(name, "user"))
                                using (DirectoryEntry sharepointAdGroup = entry.Children.Find(groupName, "group"))
                                {
                                    if ((bool)sharepointAdGroup.Invoke("IsMember", new object[] { userEntry.Path.ToString() }))
                                    {
                                        return UserIncludedType.InGroup;
                                    }
                                }
                            }
                            catch
                            {
                            }
                        }
                    }
                }

                return UserIncludedType.None;
            }

            /// <summary>
            /// Expands a group through SharePoint's principal resolution, up to 500 principals per
            /// level, and searches it for the login. SharePoint groups are skipped, security groups
            /// are expanded recursively, and the entry named "SYSTEM ACCOUNT" is never matched.
            /// </summary>
            private static bool IsUserInADGroup(SPWeb web, string groupName, string username, out bool reachedMax)
            {
                reachedMax = false;
                // reachedMax is overwritten by each nested call, so after recursion it reflects
                // only the last expansion made.
                SPPrincipalInfo[] userInfoCollection = SPUtility.GetPrincipalsInGroup(web, groupName, 500, out reachedMax);

                if (userInfoCollection != null && userInfoCollection.Length > 0)
                {
                    foreach (SPPrincipalInfo userInfo in userInfoCollection)
                    {
                        if (!userInfo.IsSharePointGroup && userInfo.PrincipalType != SPPrincipalType.SecurityGroup &&
                            !userInfo.DisplayName.Equals("SYSTEM ACCOUNT", StringComparison.InvariantCultureIgnoreCase))
                        {
                            // Logins are compared case-insensitively, matching the comparison used
                            // in GetUserIncludedType.
                            if (userInfo.LoginName.Equals(username, StringComparison.InvariantCultureIgnoreCase))
                            {
                                // username found in group
                                return true;
                            }
                        }
                        else if (userInfo.PrincipalType == SPPrincipalType.SecurityGroup &&
                                 IsUserInADGroup(web, userInfo.LoginName, username, out reachedMax))
                        {
                            return true;
                        }
                    }
                }
                return false;
            }

            /// <summary>
            /// 判断当前用户是否在某用户或组中
            /// </summary>
            /// <param name="currentUser"></param>
            /// <param name="userOrGroup"></param>
            /// <param name="web"></param>
            /// <returns></returns>
            public static bool IsUserIncluded(SPUser currentUser, string userOrGroup, SPWeb web)
            {
                // Lighter test than GetUserIncludedType: only a case-insensitive login match or a
                // SharePoint site group, with no directory lookups.
                bool result = false;
                if (string.IsNullOrEmpty(userOrGroup) || currentUser == null)
                {
                    result = false;
                }
                else if (userOrGroup.Equals(currentUser.LoginName, StringComparison.InvariantCultureIgnoreCase))
                {
                    result = true;
                }
                else
                {
                    TryCatch.RunWithoutException(() =>
                    {
                        // The SiteGroups indexer throws for an unknown group name, which leaves
                        // result false. ContainsCurrentUser concerns the web's current user, so
                        // the currentUser argument is used only for the login comparison above.
                        SPGroup group = web.SiteGroups[userOrGroup];
                        if (group.ContainsCurrentUser)
                        {
                            result = true;
                        }
                    });
                }

                return result;
            }
        }

        /// <summary>
        /// Asp.net网站的web.config文件的自动化配置
        /// 暂归于Utility中
        /// </summary>
        public static class WebConfig
        {
            /// <summary>
            /// 给ScriptResource.axd添加HTTPModule - SPWebConfigModification
            /// </summary>
            /// <param name="app"></param>
            /// <param name="typeScriptResourceHandler"></param>
            public static void EnsureAddScriptHandlers(SPWebApplication app, Type typeScriptResourceHandler)
            {
                // Adds the handler entry; use the three-argument overload with true to remove it.
                EnsureAddScriptHandlers(app, typeScriptResourceHandler, false);
            }

            /// <summary>
            /// 给ScriptResource.axd添加或删除HTTPModule - SPWebConfigModification
            /// </summary>
            /// <param name="app"></param>
            /// <param name="typeScriptResourceHandler"></param>
            /// <param name="removeMod">true：删除</param>
            public static void EnsureAddScriptHandlers(SPWebApplication app, Type typeScriptResourceHandler, bool removeMod)
            {
                // The modification is built and applied only when IsSharePoint2010 is false.
                TryCatch.RunWithoutException(() =>
                {
                    if (!Utility.IsSharePoint2010)
                    {
                        // Name is an XPath selecting the handler element under Path, so SharePoint
                        // can find that exact node when ensuring or removing it; EnsureChildNode
                        // adds the element only when no node matches.
                        SPWebConfigModification modification =
                            new SPWebConfigModification
                            {
                                Name = "add[@path='ScriptResource.axd']",
                                Path = @"configuration/system.web/httpHandlers"
                            };
                        string typeName = typeScriptResourceHandler.AssemblyQualifiedName;
                        modification.Value =
                            string.Format(
                                "<add verb=\"GET,HEAD\" path=\"ScriptResource.axd\" type=\"{0}\" validate=\"false\"/>",
                                typeName);
                        // Owner is the executing assembly's full name, tying the entry to this
                        // assembly.
                        modification.Owner = System.Reflection.Assembly.GetExecutingAssembly().FullName;
                        modification.Sequence = 0;
                        modification.Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode;
                        bool bUpdate = false;
                        // The collection is changed only when needed: an entry is removed only
                        // when present and added only when absent, and bUpdate records whether
                        // anything changed.
                        if (removeMod)
                        {
                            if (app.WebConfigModifications.Contains(modification))
                            {
                                app.WebConfigModifications.Remove(modification);
                                bUpdate = true;
                            }
                        }
                        else
                        {
                            if (!app.WebConfigModifications.Contains(modification))
                            {
                                app.WebConfigModifications.Add(modification);
                                bUpdate = true;
                            }
                        }
                        // When the collection changed, the farm's content web service pushes the
                        // modifications out to the web.config files and the web application is
                        // saved; with no change, neither call is made.
                        if (bUpdate)
                        {
                            SPWebService contentService = SPFarm.Local.Services.GetValue<SPWebService>();
                            contentService.ApplyWebConfigModifications();
                            app.Update();
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Called once per non-null field by GoToAllFields.
        /// </summary>
        public delegate void GoToAllFieldsDelegate(SPField field);

        /// <summary>
        /// Return true to have BuildAllWebsRecursive visit this web's sub-webs, false to skip them.
        /// </summary>
        private delegate bool OpenWebHandler(SPWeb web);
    }
}
