/*
 * The contract shared by the common column types: a CommonFieldHelper, plus hooks for when the
 * field is added and updated and for saving it.
 */
using System.Data.SqlClient;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;
using System.Web;

namespace Jaldevex.Common
{
    /// <summary>
    /// 公共部分接口
    /// </summary>
    public interface ICommonColumn    
    {
         /// <summary>
        /// 助手
        /// </summary>
        CommonFieldHelper Helper { get; }

        /// <summary>
        /// Receives the SPAddFieldOptions that the field was added with.
        /// </summary>
        void OnAdded(SPAddFieldOptions op);

        void OnUpdated();

        void Update();

        


    }




}
