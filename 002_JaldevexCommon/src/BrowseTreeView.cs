/*
 * A WebForms TreeView that browses a SharePoint site as webs, lists, folders and files. Each
 * node's Value is treated as a serialized SPObject that is read back with SPObject.Deserialize.
 * Settings are kept in ViewState. On the first, non-postback PreRender the control builds a single
 * root node and then applies SelectedNodes. Deeper levels are loaded lazily: OnTreeNodePopulate
 * deserializes the expanded node, and PopulateWeb or PopulateFolder then adds children through the
 * Add*Nodes methods. Filter decides which object types are loaded. CheckBoxes and Multiselection
 * decide, through SetNodeSelectionMode, how each node can be selected.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Permissions;

using System.Web.UI;
using System.Web.UI.WebControls;

using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;

using System.Web;
using System.Web.Security;


namespace Jaldevex.Common  
{
    public class BrowseTreeView : TreeView, IDisposable
    {
        #region Properties

        /// <summary>
        /// Object types whose nodes are selectable. When unset it defaults to SPFolder|SPFile, so
        /// webs and lists only expand.
        /// </summary>
        public ESPObjectType CheckBoxes
        {
            get
            {
                object csCheckBoxes = this.ViewState["SelCheckBoxes"];
                if (csCheckBoxes == null)
                {
                    return ESPObjectType.SPFolder | ESPObjectType.SPFile;
                }
                else
                    return (ESPObjectType)csCheckBoxes;

            }
            set
            {
                this.ViewState["SelCheckBoxes"] = value;
            }
        }

        /// <summary>
        /// Bit flags, read with CheckFlags, that decide which levels are populated and how far
        /// GetParentNodeValue walks up. When unset it defaults to ALL.
        /// </summary>
        public ESPObjectType Filter
        {
            get
            {
                object val = this.ViewState["Filter"];
                if(val == null)
                {
                    return ESPObjectType.ALL;
                }
                else
                    return (ESPObjectType)val;
            }
            set
            {
                this.ViewState["Filter"] = value;
            }
        }

        public List<SPBaseType> ListFilter
        {
            get
            {
                // A missing list is created and stored straight into ViewState, so items added
                // through the getter are kept.
                List<SPBaseType> list = (List<SPBaseType>)this.ViewState["ListFilter"];
                if (list == null)
                {
                    list = new List<SPBaseType>();
                    this.ViewState["ListFilter"] = list;
                }

                // An empty list means every list base type is shown.
                return list;
            }
            set
            {
                this.ViewState["ListFilter"] = value;
            }
        }

        public bool Multiselection
        {
            get
            {
                object multiSel = this.ViewState["Multiselection"];
                if (multiSel == null)
                    return false;
                else
                    return (bool)multiSel;
            }
            set
            {
                this.ViewState["Multiselection"] = value;
            }
        }

        /// <summary>
        /// Held in a plain field rather than ViewState. It is read only by DoSelect on a
        /// non-postback request.
        /// </summary>
        private List<string> _selectedNodes;
        public List<string> SelectedNodes
        {
            get
            {
                if (_selectedNodes == null)
                {
                    _selectedNodes = new List<string>();
                }
                return _selectedNodes;
            }
            set
            {
                _selectedNodes = value;
            }
        }

        public string RootNodeValue
        {
            get
            {
                string strNodeValue = (string)this.ViewState["rtNodVal"];
                if(strNodeValue != null)
                {
                    return strNodeValue;
                }
                // Empty when unset, which makes CreateNode(string) return null so that
                // CreateRootNode falls back to the root web.
                return String.Empty;
            }
            set
            {
                this.ViewState["rtNodVal"] = value;
            }
        }

        public Guid SPSiteID
        {
            get
            {
                object objSiteId = this.ViewState["SPSiteID"];
                // An unset or empty Guid falls back to the site of SPContext.Current, so a current
                // SharePoint context is required.
                if (objSiteId != null && (Guid)objSiteId != Guid.Empty)
                {
                    return (Guid)objSiteId;
                }
                return SPContext.Current.Site.ID;
            }
            set
            {
                this.ViewState["SPSiteID"] = value;
            }
        }
        #endregion

        #region Methods

        private void AddFileNodes(BrowseTreeNode targetNode, SPFileCollection files)
        {
            TryCatch.RunWithoutException(() =>
            {
                // The collection is copied into a List so it can be sorted by name before nodes
                // are added.
                List<SPFile> list = new List<SPFile>();
                foreach (SPFile file in files)
                {
                    list.Add(file);
                }
                list.Sort((x, y) => x.Name.CompareTo(y.Name));
                foreach (SPFile file in list)
                {
                    BrowseTreeNode node = CreateNode(file, targetNode);
                    // Files are leaves, so they never get an expander.
                    node.PopulateOnDemand = false;
                    node.Expanded = false;
                    SetNodeSelectionMode(node, ESPObjectType.SPFile);
                    targetNode.ChildNodes.Add(node);
                }
            }
            );
        }

        private void AddFolderNodes(BrowseTreeNode targetNode, SPFolderCollection folders)
        {
            TryCatch.RunWithoutException(() =>
            {
                List<SPFolder> list = new List<SPFolder>();
                foreach (SPFolder f in folders)
                {
                    // System folders rejected by IsUserFolder are left out of the tree.
                    if (IsUserFolder(f))
                    {
                        list.Add(f);
                    }
                }
                list.Sort((x, y) => x.Name.CompareTo(y.Name));
                foreach (SPFolder folder in list)
                {
                    BrowseTreeNode node = CreateNode(folder, targetNode);
                    // An expander is shown only if the folder has children under the current
                    // Filter, according to GetFolderItemCount.
                    node.PopulateOnDemand = (GetFolderItemCount(folder) > 0);
                    node.Expanded = false;
                    SetNodeSelectionMode(node, ESPObjectType.SPFolder);
                    targetNode.ChildNodes.Add(node);
                }
            }
            );
        }

        private void AddListNodes(BrowseTreeNode targetNode, SPListCollection lists)
        {
            bool filterOnUser = lists.ListsForCurrentUser;
            lists.ListsForCurrentUser = true;
            foreach (SPList list in lists)
            {
                // Each list is handled in its own TryCatch.RunWithoutException call rather than
                // one call around the whole loop.
                TryCatch.RunWithoutException(() =>
                        {
                if (!list.Hidden)
                {
                    // Hidden lists are always skipped. Visible ones pass when ListFilter is empty
                    // or contains their base type.
                    if (this.ListFilter.Count == 0 || this.ListFilter.Contains(list.BaseType))
                    {
                        BrowseTreeNode node = CreateNode(list, targetNode);
                        if (list.BaseType == SPBaseType.DocumentLibrary)
                        {
                            // Only document libraries that hold items and have no external data
                            // source can be expanded. Every other list type is shown as a leaf.
                            bool populateOnDemand = (GetFolderItemCount(list.RootFolder) > 0 && !list.HasExternalDataSource);
                            node.PopulateOnDemand = populateOnDemand;
                        }
                        else
                        {
                            node.PopulateOnDemand = false;
                        }

                        node.Expanded = false;
                        SetNodeSelectionMode(node, ESPObjectType.SPList);
                        targetNode.ChildNodes.Add(node);
                    }
                }
            });
            }
            lists.ListsForCurrentUser = filterOnUser;
        }

        private void AddWebNodes(BrowseTreeNode targetNode, SPWebCollection webs)
        {
            foreach (SPWeb web in webs)
            {

                BrowseTreeNode node = CreateNode(web, targetNode);
                // A subweb gets an expander when it has at least one list, whatever the Filter.
                node.PopulateOnDemand = (web.Lists.Count > 0);
                node.Expanded = false;
                SetNodeSelectionMode(node, ESPObjectType.SPWeb);
                targetNode.ChildNodes.Add(node);

                // Each SPWeb yielded by the collection is disposed right after its node has been
                // created and added.
                web.Dispose();
            }
        }

        /// <summary>
        /// Returns true only if value contains every bit of every flag given, and true when no
        /// flags are passed. Example: with value SPFolder|SPFile, (SPFile, SPFolder) gives true and
        /// (SPList) gives false.
        /// </summary>
        internal static bool CheckFlags(ESPObjectType value, params ESPObjectType[] flags)
        {
            foreach (ESPObjectType flag in flags)
            {
                if ((value & flag) != flag)
                    return false;
            }
            return true;
        }

        private void CheckNodes(List<string> selectedNodes)
        {
            if (selectedNodes != null)
            {
                foreach (string value in selectedNodes)
                {
                    // A failure on one value is ignored, so the remaining values are still
                    // expanded and checked.
                    try
                    {
                        TreeNode node = ExpandParentNodes(value);
                        if (node != null)
                        {
                            node.Checked = true;
                        }
                    }
                    catch { } // node was not loaded
                }
            }
        }

        [AspNetHostingPermission(SecurityAction.LinkDemand, Level = AspNetHostingPermissionLevel.Minimal)]
        [AspNetHostingPermission(SecurityAction.InheritanceDemand, Level = AspNetHostingPermissionLevel.Minimal)]
        protected override TreeNode CreateNode()
        {
            // Nodes created by the TreeView itself are made BrowseTreeNode instances, just like
            // the ones this class builds.
            return new BrowseTreeNode(this);
        }

        /// <summary>
        /// Create a node from serialized data.
        /// </summary>
        /// <param name="data">Serialized SPObject</param>
        private BrowseTreeNode CreateNode(string data)
        {
            // Returns null for null or empty data, for an object that cannot be resolved, or for
            // any type without a case below.
            BrowseTreeNode node = null;
            if (!String.IsNullOrEmpty(data))
            {
                using (SPObject obj = SPObject.Deserialize(data, SPSiteID))
                {
                    switch (obj.ObjectType)
                    {
                        case ESPObjectType.SPWeb:
                            if (obj.Web != null)
                            {
                                node = CreateNode(obj.Web, null);
                            }
                            break;
                        case ESPObjectType.SPList:
                            if (obj.List != null)
                            {
                                node = CreateNode(obj.List, null);
                            }
                            break;
                        case ESPObjectType.SPFolder:
                            if (obj.Folder != null)
                            {
                                node = CreateNode(obj.Folder, null);
                            }
                            break;
                        case ESPObjectType.SPFile:
                            if (obj.File != null)
                            {
                                node = CreateNode(obj.File, null);
                            }
                            break;
                    }
                    if (node != null)
                    {
                        // Selection mode comes from the deserialized object's type, so a root
                        // given through RootNodeValue follows the CheckBoxes rules.
                        SetNodeSelectionMode(node, obj.ObjectType);
                    }
                }
            }
            return node;
        }

        /// <summary>
        /// In these base factories the parent argument is ignored, and the node is built only from
        /// the SharePoint object.
        /// </summary>
        internal virtual BrowseTreeNode CreateNode(SPFile file, BrowseTreeNode parent)
        {
            return new BrowseTreeNode(this, file);
        }

        internal virtual BrowseTreeNode CreateNode(SPFolder folder, BrowseTreeNode parent)
        {
            return new BrowseTreeNode(this, folder);
        }

        internal virtual BrowseTreeNode CreateNode(SPList list, BrowseTreeNode parent)
        {
            return new BrowseTreeNode(this, list);
        }

        internal virtual BrowseTreeNode CreateNode(SPWeb web, BrowseTreeNode parent)
        {
            return new BrowseTreeNode(this, web);
        }

        protected virtual void CreateRootNode()
        {
            string nodeValue = RootNodeValue;

            // An explicit RootNodeValue takes priority, and the root web of SPSiteID is used only
            // when it does not resolve.
            BrowseTreeNode node = CreateNode(nodeValue);
            if (node == null)
            {
                SPWeb web = null;
                bool disposeSite = false;
                SPSite site = null;
                try
                {
                    site = SPContext.Current.Site;
                    // A separate SPSite is opened only for a site other than the context's. Only
                    // that one is disposed, never SPContext.Current.Site.
                    if (SPSiteID != site.ID)
                    {
                        disposeSite = true;
                        site = new SPSite(SPSiteID);
                    }

                    web = site.RootWeb;

                    node = CreateNode(web, null);
                    SetNodeSelectionMode(node, ESPObjectType.SPWeb);
                }
                finally
                {
                    if (disposeSite)
                    {
                        site.Dispose();
                    }
                }
            }
            // The root always starts collapsed and expandable, whichever path created it.
            node.PopulateOnDemand = true;
            Nodes.Add(node);
        }

        protected virtual void DoSelect()
        {
            if (SelectedNodes != null)
            {
                // With checkboxes every listed value is checked. Single selection is applied only
                // when exactly one value is given, so zero or several values select nothing.
                if (Multiselection)
                {
                    CheckNodes(SelectedNodes);
                }
                else if (SelectedNodes.Count == 1)
                {
                    TryCatch.RunWithoutException(() =>
                    {
                        TreeNode node = ExpandParentNodes(SelectedNodes[0]);
                        if (node != null)
                        {
                            node.Select();
                        }
                    }
                    );
                }
            }
        }

        /// <summary>
        /// Finds the node for a serialized value by first collecting its ancestors upward with
        /// GetParentNodeValue until one returns null or empty. It then walks down from the roots,
        /// matching each ancestor by SPObject.ID. Returns null when the target is not among the
        /// nodes reached.
        /// </summary>
        private TreeNode ExpandParentNodes(string value)
        {

            Stack<string> parentListStack = new Stack<string>();
            string parent;
            //Get data
            for (parent = GetParentNodeValue(value); !String.IsNullOrEmpty(parent); parent = GetParentNodeValue(parent))
            {
                // The stack reverses the upward chain. Example: for a file in a folder of a list
                // in a subweb, the pops are root web, subweb, list, then folder.
                parentListStack.Push(parent);
            }
            //Get navigation
            TreeNodeCollection nodesCollection = Nodes;
            while (parentListStack.Count > 0)
            {
                string parentValue = parentListStack.Pop();
                foreach (TreeNode node in nodesCollection)
                {
                    using (SPObject parentSpObj = SPObject.Deserialize(parentValue))
                        using (SPObject nodeSpObj = SPObject.Deserialize(node.Value))
                        {
                            {
                                // Nodes are matched on ID only, not on the full serialized text.
                                if (parentSpObj.ID == nodeSpObj.ID)
                                {
                                    node.Expand();
                                    // Once an ancestor is expanded, its children become the level
                                    // searched for the next ancestor.
                                    nodesCollection = node.ChildNodes;
                                    continue;
                                }
                            }
                        }
                }
            }
            //Find target
            foreach (TreeNode node in nodesCollection)
            {
                using (SPObject obj = SPObject.Deserialize(value))
                    using (SPObject nodeObj = SPObject.Deserialize(node.Value))
                    {
                        if (obj.ID == nodeObj.ID)
                        {
                            return node; //Target node found
                        }
                    }
            }
            return null;
        }


        internal void ExpandTreeNode(TreeNode treeNode)
        {
            if (treeNode != null)
            {
                // Population is forced only when no children are loaded yet, which avoids adding
                // duplicate children.
                if (treeNode.ChildNodes.Count <= 0)
                {
                    OnTreeNodePopulate(new TreeNodeEventArgs(treeNode));
                }
                treeNode.Expand();
                treeNode.Expanded = true;
                // Clearing PopulateOnDemand stops the TreeView from populating this node a second
                // time.
                treeNode.PopulateOnDemand = false;
            }
        }

        /// <summary>
        /// Depth-first over loaded nodes only: a checked parent's value is added before its
        /// children's values.
        /// </summary>
        private static void GetCheckedNodes(TreeNodeCollection nodes, List<string> selectedNodes)
        {
            foreach (TreeNode node in nodes)
            {
                if (node.Checked)
                {
                    selectedNodes.Add(node.Value);
                }
                if (node.ChildNodes.Count > 0)
                {
                    GetCheckedNodes(node.ChildNodes, selectedNodes);
                }
            }
        }

        private int GetFolderItemCount(SPFolder folder)
        {
            // Both flags are tested first because the folder-only and file-only checks would also
            // pass when both are set. The property values are cast straight to int.
            if (CheckFlags(this.Filter, ESPObjectType.SPFile, ESPObjectType.SPFolder))
            {
                return (int)folder.Properties["vti_folderitemcount"];
            }
            if (CheckFlags(this.Filter, ESPObjectType.SPFolder))
            {
                return (int)folder.Properties["vti_foldersubfolderitemcount"];
            }
            if (CheckFlags(this.Filter, ESPObjectType.SPFile))
            {
                return folder.Files.Count;
            }
            // With neither folders nor files in the Filter the count is 0, so no expander is
            // shown.
            return 0;

        }

        /// <summary>
        /// Gets parents of an item.
        /// </summary>
        /// <param name="nodeValue">Serialized SPObject</param>
        /// <returns>Parent serialized SPObject</returns>
        private string GetParentNodeValue(string nodeValue)
        {
            string parent = null;

            using (SPObject obj = SPObject.Deserialize(nodeValue, SPSiteID))
            {
                switch (obj.ObjectType)
                {
                    case ESPObjectType.SPWeb:
                        if (!CheckFlags(this.Filter, ESPObjectType.SPWeb) || obj.Web == null)
                            return parent;
                        // If parent is subweb return its serialized value.
                        using (SPWeb parentWeb = obj.Web.ParentWeb)
                        {
                            // The root web has no parent, so null ends the chain there.
                            if (parentWeb != null)
                            {
                                using (SPObject spObj = new SPObject(obj.Web.ParentWeb))
                                {
                                    parent = spObj.Serialize();
                                }
                            }
                        }
                        return parent;

                    case ESPObjectType.SPList:
                        if (!CheckFlags(this.Filter, ESPObjectType.SPWeb, ESPObjectType.SPList) || obj.List == null)
                            return parent;

                        // A list excluded by ListFilter gets no parent, just as AddListNodes never
                        // shows it.
                        if (this.ListFilter.Count == 0 || this.ListFilter.Contains(obj.List.BaseType))
                        {
                            using (SPObject spObj = new SPObject(obj.Web))
                            {
                                return spObj.Serialize();
                            }
                        }
                        return parent;

                    case ESPObjectType.SPFolder:
                        if (!CheckFlags(this.Filter, ESPObjectType.SPFolder) || obj.Folder == null || obj.List == null)
                        {
                            return parent;
                        }
                        // A folder directly under the list root, or under a folder rejected by
                        // IsUserFolder, is treated as a child of the list itself.
                        if (obj.Folder.ParentFolder == null || obj.Folder.ParentFolder == obj.List.RootFolder || !IsUserFolder(obj.Folder.ParentFolder))
                        {
                            if (!CheckFlags(this.Filter, ESPObjectType.SPList))
                                return parent;

                            using (SPObject spObj = new SPObject(obj.List))
                            {
                                return spObj.Serialize();
                            }
                        }
                        else
                        {
                            using (SPObject spObj = new SPObject(obj.Folder.ParentFolder))
                            {
                                return spObj.Serialize();
                            }
                        }
                    case ESPObjectType.SPFile:
                        if (!CheckFlags(this.Filter, ESPObjectType.SPFolder, ESPObjectType.SPFile) || obj.File == null || obj.Folder == null)
                            return parent;

                        // Files in the root folder or in a system folder are likewise attached to
                        // the list.
                        if (obj.Folder == null || obj.Folder == obj.List.RootFolder || !IsUserFolder(obj.Folder))
                        {
                            if (!CheckFlags(this.Filter, ESPObjectType.SPList))
                                return parent;

                            using (SPObject spObj = new SPObject(obj.List))
                            {
                                return spObj.Serialize();
                            }
                        }
                        using (SPObject spObj = new SPObject(obj.Folder))
                        {
                            parent = spObj.Serialize();
                        }
                        break;
                }
            }

            return parent;
        }

        public List<string> GetSelectedNodes()
        {
            List<string> values = new List<string>();
            // Only Checked is read, so a node picked in single-selection mode without a checkbox
            // is not returned.
            GetCheckedNodes(Nodes, values);
            return values;
        }

        internal static bool IsUserFolder(SPFolder folder)
        {
            // ret starts as true, so any path that never reaches the assignment counts as a user
            // folder.
            bool ret = true;
            TryCatch.RunWithoutException(
                () =>
                {
                    if ((folder.ContainingDocumentLibrary.Equals(Guid.Empty) &&
                    folder.ParentListId.Equals(Guid.Empty)) ||    // In MOSS 2007 returns Guid.Empty
                        folder.Name == "Forms" || folder.Name == "Attachments")
                        ret = false;
                });
            return ret;
        }

        // Ensure that data is prepared only 1 time during control life cycle
        protected override void OnPreRender(EventArgs e)
        {
            // The tree is built only on the first request. Postbacks use the nodes the TreeView
            // itself keeps between requests.
            if (!Page.IsPostBack)
            {
                CreateRootNode();
                // DoSelect runs after the root exists, because ExpandParentNodes searches starting
                // from Nodes.
                DoSelect();
            }
            base.OnPreRender(e);
        }

        protected override void OnTreeNodePopulate(TreeNodeEventArgs e)
        {
            // If node is clicked to expand
            BrowseTreeNode node = e.Node as BrowseTreeNode;
            if (node != null)
            {
                using (SPObject obj = SPObject.Deserialize(node.Value, SPSiteID))
                {
                    switch (obj.ObjectType)
                    {
                        case ESPObjectType.SPWeb:
                            if (obj.Web != null)
                            {
                                PopulateWeb(node, obj.Web);
                            }
                            break;
                        case ESPObjectType.SPList:
                            if (obj.List != null)
                            {
                                // A list is populated from its root folder. Files have no case
                                // because they never get an expander.
                                PopulateFolder(node, obj.List.RootFolder);
                            }
                            break;
                        case ESPObjectType.SPFolder:
                            if (obj.Folder != null)
                            {
                                PopulateFolder(node, obj.Folder);
                            }
                            break;
                    }
                }
            }
            // The base handler is called after the children have been added.
            base.OnTreeNodePopulate(e);
        }

        private void PopulateFolder(BrowseTreeNode parentNode, SPFolder folder)
        {
            // Subfolders are added before files, so folders are listed first under each parent.
            if (CheckFlags(this.Filter, ESPObjectType.SPFolder))
            {
                SPFolderCollection folders = folder.SubFolders;
                if (folders != null)
                {
                    AddFolderNodes(parentNode, folders);
                }
            }
            if (CheckFlags(this.Filter, ESPObjectType.SPFile))
            {
                SPFileCollection files = folder.Files;
                if (files != null)
                {
                    AddFileNodes(parentNode, files);
                }
            }
        }

        private void PopulateWeb(BrowseTreeNode parentNode, SPWeb web)
        {
            if (CheckFlags(this.Filter, ESPObjectType.SPWeb))
            {
                // Only subwebs visible to the current user are added, followed by the web's lists.
                SPWebCollection webs = web.GetSubwebsForCurrentUser();
                if (webs != null)
                {
                    AddWebNodes(parentNode, webs);
                }
            }
            if (CheckFlags(this.Filter, ESPObjectType.SPList))
            {
                SPListCollection lists = web.Lists;
                if (lists != null)
                {
                    AddListNodes(parentNode, lists);
                }
            }
        }

        internal void RefreshTreeNode(TreeNode treeNode)
        {
            bool? expanded = treeNode.Expanded;
            // Children are always dropped. An expanded node is repopulated at once, while a
            // collapsed one is set to reload when next opened.
            treeNode.ChildNodes.Clear();
            if (expanded.GetValueOrDefault() && expanded.HasValue)
            {
                ExpandTreeNode(treeNode);
            }
            else
            {
                treeNode.Expanded = false;
                treeNode.PopulateOnDemand = true;
            }
        }

        private void SetNodeSelectionMode(BrowseTreeNode node, ESPObjectType nodeType)
        {
            // The whole node type must be included in CheckBoxes. Example: with the default
            // SPFolder|SPFile, a list node only expands.
            if (CheckFlags(this.CheckBoxes, nodeType))
            {
                if (Multiselection)
                {
                    node.SelectAction = TreeNodeSelectAction.Expand;
                    // In multiselection a click only expands, and the checkbox records the choice.
                    node.ShowCheckBox = true;
                }
                else
                {
                    node.SelectAction = TreeNodeSelectAction.SelectExpand;
                }
            }
            else
            {
                node.SelectAction = TreeNodeSelectAction.Expand;
            }
        }


        #endregion
    }
}
