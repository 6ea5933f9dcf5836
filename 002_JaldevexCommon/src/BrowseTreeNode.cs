using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using System.Web.UI.WebControls;

namespace Jaldevex.Common
{
    /// <summary>
    /// Класс, обрабатывающий вывод узлов (списков, папок, файлов)
    /// </summary>
    public class BrowseTreeNode : TreeNode
    {
        /// <summary>
        /// This constructor uses the base TreeNode constructor that takes the owner view and an
        /// isRoot flag of false.
        /// </summary>
        internal BrowseTreeNode(BrowseTreeView owner):base(owner, false)
        {
            ownerTreeView = owner;
        }

        #region Constructors
        /// <summary>
        /// Mono's TreeView restores its nodes from view state through a public parameterless
        /// constructor of the node type rather than through CreateNode.
        /// </summary>
        public BrowseTreeNode()
        {
        }

        /// <summary>
        /// The name is HTML encoded before it becomes the node text, so markup in a file name is
        /// shown literally.
        /// </summary>
        internal BrowseTreeNode(BrowseTreeView owner, SPFile file)
            : base(SPHttpUtility.HtmlEncode(file.Name))
        {
            //Init node content
            using (SPObject tmpObj = new SPObject(file))
            {
                this.Value = tmpObj.Serialize();
                this.ImageUrl = tmpObj.IconUrl;
                //Init node
                this.ownerTreeView = owner;
            }
        }

        internal BrowseTreeNode(BrowseTreeView owner, SPFolder folder)
            : base(SPHttpUtility.HtmlEncode(folder.Name))
        {
            //Init node content
            using (SPObject tmpObj = new SPObject(folder))
            {                
                this.Value = tmpObj.Serialize();
                this.ImageUrl = tmpObj.IconUrl;
                //Init node
                this.ownerTreeView = owner;
            }
        }

        internal BrowseTreeNode(BrowseTreeView owner, SPList list)
            : base(SPHttpUtility.HtmlEncode(list.Title))
        {
            //Init node content            
            using (SPObject tmpObj = new SPObject(list))
            {                
                this.Value = tmpObj.Serialize();
                this.ImageUrl = tmpObj.IconUrl;
                //Init node
                this.ownerTreeView = owner;
            }
        }

        internal BrowseTreeNode(BrowseTreeView owner, SPWeb web)
            : base(SPHttpUtility.HtmlEncode(web.Title))
        {
            //Init node content                        
            using (SPObject tmpObj = new SPObject(web))
            {                
                this.Value = tmpObj.Serialize();
                this.ImageUrl = tmpObj.IconUrl;
                //Init node
                this.ownerTreeView = owner;
            }
        }
        #endregion

  
        #region Protected members
        protected BrowseTreeView ownerTreeView;
        #endregion
    }
}
