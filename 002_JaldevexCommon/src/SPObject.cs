/*
 * Represents a SharePoint web, list, folder or file by its GUIDs, and loads the real SharePoint
 * object lazily on first access. An instance is built either from a live object, which records the
 * type and GUIDs, or from a serialized string such as "SPFile:<guid>?SPWeb:<guid>", whose type and
 * GUIDs are parsed on demand. The Web getter opens the web through the Site getter. File, Folder
 * and List are loaded from that web, and Title, Url, IconUrl and ToJavaScript build on those
 * getters. Equality and hashing compare serialized strings. Dispose releases only the SPSite and
 * SPWeb this instance opened itself.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using static Jaldevex.Common.Common.JavaScriptSerializer;

namespace Jaldevex.Common
{
    public class SPObject : IDisposable
    {
        #region Fields

        /// <summary>
        /// Marks a GUID parameter that was present but could not be parsed; the object getters
        /// treat it like Guid.Empty and do not attempt a lookup.
        /// </summary>
        private static readonly Guid INVALID_ID = new Guid("FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFF");
        /// <summary>
        /// Checked in order by DeserializeObjectType; the first key that prefixes the serialized
        /// value sets the object type.
        /// </summary>
        private static readonly KeyValuePair<string, ESPObjectType>[] Keys = 
            new KeyValuePair<string,ESPObjectType>[]
            { 
                new KeyValuePair<string,ESPObjectType>("SPWeb", ESPObjectType.SPWeb),
                new KeyValuePair<string, ESPObjectType>("SPList", ESPObjectType.SPList),
                new KeyValuePair<string, ESPObjectType>("SPFolder", ESPObjectType.SPFolder),
                new KeyValuePair<string, ESPObjectType>("SPFile", ESPObjectType.SPFile)
            };
        protected const string KEY_VALUE_SEPARATOR = ":";
        /// <summary>
        /// Separates the first key:value pair from the web pair, as in
        /// "SPList:&lt;guid&gt;?SPWeb:&lt;guid&gt;".
        /// </summary>
        protected const string PARAMETERS_SEPARATOR = "?";
        private const string SP_FILE_KEY = "SPFile";
        private const string SP_FOLDER_KEY = "SPFolder";
        private const string SP_LIST_KEY = "SPList";
        private const string SP_WEB_KEY = "SPWeb";
        private SPFile _file = null;
        private Guid _fileID;
        private SPFolder _folder = null;
        private Guid _folderID;
        private string _iconToolTip;
        private string _iconUrl;
        private bool _isDisposed;
        private SPList _list = null;
        private Guid _listID;
        private Guid _listItemID;
        private ESPObjectType? _nodeType;
        private string _serializedValue;
        private SPSite _site = null;
        private Guid _siteID;
        /// <summary>
        /// Set only when the Site getter created its own SPSite, so the context site is never
        /// disposed by this class.
        /// </summary>
        private bool _siteNeedDisposal = false;
        private SPWeb _web = null;
        private Guid _webID;
        /// <summary>
        /// Set once the Web getter has opened a web that passed its permission and existence
        /// checks.
        /// </summary>
        private bool _webNeedsDisposal = false;

        #endregion

        #region Constructors

        /// <summary>
        /// Keeps only GUIDs, not the file itself, so the File getter later reloads the file through
        /// a web opened by this instance. The site id is stored so a file in another site
        /// collection can be reopened.
        /// </summary>
        public SPObject(SPFile file)
        {
            _siteID = Guid.Empty;
            _webID = Guid.Empty;
            _listID = Guid.Empty;
            _folderID = Guid.Empty;
            _fileID = Guid.Empty;
            _listItemID = Guid.Empty;
            _nodeType = null;
            _iconUrl = string.Empty;
            _iconToolTip = string.Empty;
            _serializedValue = string.Empty;

            _nodeType = ESPObjectType.SPFile;
            _webID = file.ParentFolder.ParentWeb.ID;
            _fileID = file.UniqueId;
            _siteID = file.ParentFolder.ParentWeb.Site.ID;
        }

        public SPObject(SPFolder folder)
        {
            _siteID = Guid.Empty;
            _webID = Guid.Empty;
            _listID = Guid.Empty;
            _folderID = Guid.Empty;
            _fileID = Guid.Empty;
            _listItemID = Guid.Empty;
            _nodeType = null;
            _iconUrl = string.Empty;
            _iconToolTip = string.Empty;
            _serializedValue = string.Empty;

            _nodeType = ESPObjectType.SPFolder;
            _webID = folder.ParentWeb.ID;
            _folderID = folder.UniqueId;
            _siteID = folder.ParentWeb.Site.ID;
        }

        public SPObject(SPList list)
        {
            _siteID = Guid.Empty;
            _webID = Guid.Empty;
            _listID = Guid.Empty;
            _folderID = Guid.Empty;
            _fileID = Guid.Empty;
            _listItemID = Guid.Empty;
            _nodeType = null;
            _iconUrl = string.Empty;
            _iconToolTip = string.Empty;
            _serializedValue = string.Empty;

            _nodeType = ESPObjectType.SPList;
            _webID = list.ParentWeb.ID;
            _listID = list.ID;
            _siteID = list.ParentWeb.Site.ID;
        }

        /// <summary>
        /// A web object carries only the web and site GUIDs, so it serializes to
        /// "SPWeb:&lt;guid&gt;".
        /// </summary>
        public SPObject(SPWeb web)
        {
            _siteID = Guid.Empty;
            _webID = Guid.Empty;
            _listID = Guid.Empty;
            _folderID = Guid.Empty;
            _fileID = Guid.Empty;
            _listItemID = Guid.Empty;
            _nodeType = null;
            _iconUrl = string.Empty;
            _iconToolTip = string.Empty;
            _serializedValue = string.Empty;

            _nodeType = ESPObjectType.SPWeb;
            _webID = web.ID;
            _siteID = web.Site.ID;
        }

        /// <summary>
        /// Initialize a new instance of the SPObject class.
        /// </summary>
        /// <param name="serializedValue">The serialized value of SPObject.</param>
        protected SPObject(string serializedValue)
        {
            _siteID = Guid.Empty;
            _webID = Guid.Empty;
            _listID = Guid.Empty;
            _folderID = Guid.Empty;
            _fileID = Guid.Empty;
            _listItemID = Guid.Empty;
            _nodeType = null;
            _iconUrl = string.Empty;
            _iconToolTip = string.Empty;
            _serializedValue = string.Empty;

            _serializedValue = serializedValue;
        }

        /// <summary>
        /// Initialize a new instance of the SPObject class.
        /// </summary>
        /// <param name="serializedValue">The serialized value of SPObject.</param>
        /// <param name="site">The SPSite that contains this object.</param>
        protected SPObject(string serializedValue, SPSite site)
            : this(serializedValue)
        {
            _site = site;
        }

        /// <summary>
        /// Initialize a new instance of the SPObject class.
        /// </summary>
        /// <param name="serializedValue">The serialized value of SPObject.</param>
        /// <param name="siteID">The GUID of the site that contains this object, pass Guid.Empty if it's not known.</param>
        protected SPObject(string serializedValue, Guid siteID)
            : this(serializedValue)
        {
            _siteID = siteID;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets a value that represents a SPFile of this object.
        /// </summary>
        public SPFile File
        {
            get
            {
                // Returns null without a lookup unless the type is SPFile, a web is available and
                // the file GUID is neither empty nor INVALID_ID. Once loaded, the file is cached
                // until the instance is discarded.
                if ((_file == null) && (ObjectType == ESPObjectType.SPFile) && (Web != null) && (FileID != Guid.Empty && FileID != INVALID_ID))
                {
                    SecurityUtility.RunWithoutAccessDenied
                    (
                        delegate
                        {
                            try
                            {
                                // An SPException is reported as not found; otherwise the following
                                // Name read is what separates missing, unreadable and found.
                                _file = Web.GetFile(FileID);
                            }
                            catch (Microsoft.SharePoint.SPException e)
                            {
                                throw new System.IO.FileNotFoundException(e.Message, e);
                            }

                            try
                            {
                                string temp = _file.Name;
                            }
                            catch (System.IO.FileNotFoundException e)
                            {
                                _file = null;
                                throw e;
                            }

                            if ((_file != null) && (!_file.Exists))
                            {
                                _file = null;
                                throw new System.UnauthorizedAccessException();
                            }
                        }
                    );
                }

                return _file;
            }
        }

        /// <summary>
        /// Gets the GUID of the SPFile object.
        /// </summary>
        protected Guid FileID
        {
            get
            {
                // Guid.Empty is not cached as a result, so a value with no SPFile parameter is
                // parsed again on each read.
                if (_fileID == Guid.Empty)
                {
                    _fileID = DeserializeGuidParameter(SP_FILE_KEY);
                }

                return _fileID;
            }
        }

        public SPFolder Folder
        {
            get
            {
                // For an SPFolder the folder is loaded from the web with the same checks as File;
                // for an SPFile it is taken from the loaded file's parent folder; for other types
                // it stays null.
                if (_folder == null)
                {
                    //
                    // 如果是SPFolder
                    //
                    if((ObjectType == ESPObjectType.SPFolder) 
                        && (Web != null) 
                        && (FolderID != Guid.Empty && FolderID != INVALID_ID))
                    {
                        SecurityUtility.RunWithoutAccessDenied
                        (
                            delegate
                            {
                                try
                                {
                                    _folder = Web.GetFolder(FolderID);
                                }
                                catch (Microsoft.SharePoint.SPException e)
                                {
                                    throw new System.IO.FileNotFoundException(e.Message, e);
                                }

                                try
                                {
                                    string temp = _folder.Name;
                                }
                                catch(System.IO.FileNotFoundException e)
                                {
                                    _folder = null;
                                    throw e;
                                }

                                if ((_folder != null) && (!_folder.Exists))
                                {
                                    _folder = null;
                                    throw new System.UnauthorizedAccessException();
                                }
                            }
                        );
                    }
                    //
                    // 如果是SPFile
                    //
                    else if ((ObjectType == ESPObjectType.SPFile) && (File != null))
                    {
                        _folder = File.ParentFolder;
                    }
                }

                return _folder;
            }
        }

        protected Guid FolderID
        {
            get
            {
                if (_folderID == Guid.Empty)
                {
                    _folderID = DeserializeGuidParameter(SP_FOLDER_KEY);
                }

                return _folderID;
            }
        }

        public string IconUrl
        {
            get
            {
                if (string.IsNullOrEmpty(_iconUrl))
                {
                    GetIconInfo();
                }

                return _iconUrl;
            }
            set
            {
                _iconUrl = value;
            }
        }

        /// <summary>
        /// Returns the GUID that matches the object type. For a deserialized value this is the
        /// parsed GUID, which may be INVALID_ID if the text was not a GUID.
        /// </summary>
        public Guid ID
        {
            get
            {
                switch (ObjectType)
                {
                    case ESPObjectType.SPWeb:
                        return WebID;
                    case ESPObjectType.SPList:
                        return ListID;
                    case ESPObjectType.SPFolder:
                        return FolderID;
                    case ESPObjectType.SPFile:
                        return FileID;
                    default:
                        return Guid.Empty;
                }
            }
        }

        /// <summary>
        /// Validity means the matching getter returned an object. Web returns null when it cannot
        /// be opened, while List and File can throw instead, so this may raise an exception rather
        /// than return false.
        /// </summary>
        public virtual bool IsValide
        {
            get
            {
                switch (ObjectType)
                {
                    case ESPObjectType.SPWeb:
                        return Web != null;    
                    case ESPObjectType.SPList:
                        return List != null;
                    case ESPObjectType.SPFolder:
                        return Folder != null;
                    case ESPObjectType.SPFile:
                        return File != null;
                    default:
                        return false;
                }
            }
            set
            {
                throw new NotSupportedException();
            }
        }

        public SPList List
        {
            get
            {
                // Lookup runs only while a web is available; when Web is null this returns null
                // without throwing.
                if ((_list == null) && (Web != null))
                {
                    switch (ObjectType)
                    {
                        case ESPObjectType.SPList:
                            // The list is found by its own GUID here, while folders and files use
                            // their parent list id.
                            if (ListID != Guid.Empty && ListID != INVALID_ID)
                            {
                                _list = Utility.GetListById(Web.Lists, ListID);
                            }
                            break;
                        case ESPObjectType.SPFolder:
                            if (Folder != null)
                            {
                                _list = Utility.GetListById(Web.Lists, Folder.ParentListId);
                            }
                            break;
                        case ESPObjectType.SPFile:
                            if (File != null)
                            {
                                _list = Utility.GetListById(Web.Lists, File.ParentFolder.ParentListId);
                            }
                            break;
                    }

                    // Also reached for an SPWeb object, because no case sets a list for that type.
                    if (_list == null)
                    {
                        throw new System.IO.FileNotFoundException();
                    }

                    // Read access to list items is required; without it the cached list is cleared
                    // so the next read checks again.
                    if ((_list != null) && (!_list.DoesUserHavePermissions(SPBasePermissions.ViewListItems)))
                    {
                        _list = null;
                        throw new System.UnauthorizedAccessException();
                    }
                }

                return _list;
            }
        }

        /// <summary>
        /// Gets the GUID of the SPList object.
        /// </summary>
        protected Guid ListID
        {
            get
            {
                if (_listID == Guid.Empty)
                {
                    _listID = DeserializeGuidParameter(SP_LIST_KEY);
                }

                return _listID;
            }
        }

        public ESPObjectType ObjectType
        {
            get
            {
                // A serialized value with no recognised prefix leaves _nodeType null, and the cast
                // below then throws InvalidOperationException.
                if (_nodeType == null)
                {
                    DeserializeObjectType();
                }

                return (ESPObjectType)_nodeType;
            }
        }

        internal SPSite Site
        {
            get
            {
                // An empty site id or the current context's own site id reuses
                // SPContext.Current.Site; any other id opens a new SPSite, and if that fails the
                // site stays null.
                if (_site == null)
                {
                    if (_siteID == Guid.Empty || _siteID == SPContext.Current.Site.ID)
                    {
                        _site = SPContext.Current.Site;
                    }
                    else
                    {
                        try
                        {
                            _site = new SPSite(_siteID);
                            _siteNeedDisposal = true;
                        }
                        catch
                        {
                        }
                    }
                }

                return _site;
            }
        }

        public virtual string Title
        {
            get
            {
                // Each case returns an empty string when the underlying object is null, and the
                // File, List and Folder getters can throw before that.
                string title = string.Empty;

                switch (ObjectType)
                {
                    case ESPObjectType.SPWeb:
                        if(Web != null)
                            title = Web.Title;
                        return title;
                    case ESPObjectType.SPList:
                        if(List != null)
                            title = List.Title;
                        return title;
                    case ESPObjectType.SPFolder:
                        if (Folder != null)
                            title = Folder.Name;
                        return title;
                    case ESPObjectType.SPFile:
                        if (File != null)
                            title = File.Name;
                        return title;
                    default:
                        return _serializedValue;
                }
            }
            set
            {
                throw new NotSupportedException();
            }
        }

        public virtual string Url
        {
            // Builds a server-relative URL by joining the web's server-relative URL with the
            // object's web-relative URL, so a web at "/sites/a" and a list root folder "Docs"
            // gives "/sites/a/Docs".
            get
            {
                string url = string.Empty;

                switch (ObjectType)
                {
                    case ESPObjectType.SPWeb:
                        if(Web != null)
                            url = Web.ServerRelativeUrl;
                        return url;
                    case ESPObjectType.SPList:
                        if(List != null)
                            url = SPUrlUtility.CombineUrl(Web.ServerRelativeUrl, List.RootFolder.Url);
                        return url;
                    case ESPObjectType.SPFolder:
                        if(Folder != null)
                            url = SPUrlUtility.CombineUrl(Web.ServerRelativeUrl, Folder.Url);
                        return url;
                    case ESPObjectType.SPFile:
                        if(File != null)
                            url = SPUrlUtility.CombineUrl(Web.ServerRelativeUrl, File.Url);
                        return url;
                    default:
                        return url;
                }
            }
            set
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Gets a value that represents a SPWeb of this SPFolder.
        /// </summary>
        public SPWeb Web
        {
            get
            {
                // Opens the web only when it is not cached and its GUID is neither empty nor
                // INVALID_ID.
                if ((_web == null) && (WebID != Guid.Empty && WebID != INVALID_ID))
                {
                    SecurityUtility.RunWithoutAccessDenied
                    (
                        delegate
                        {
                            try
                            {
                                // If Site returned null, this call throws, and the catch below
                                // turns that into a null web.
                                _web = Site.OpenWeb(WebID);
                            }
                            catch
                            {
                                _web = null;
                            }
                        },
                        delegate(System.UnauthorizedAccessException ex)
                        {
                            _web = null;
                        }
                    );

                    // A web that opens but fails a check is disposed before the exception is
                    // thrown, so it is not left open.
                    if (_web != null)
                    {
                        if (!_web.DoesUserHavePermissions(SPBasePermissions.ViewListItems))
                        {
                            _web.Dispose();
                            _web = null;
                            throw new System.UnauthorizedAccessException();
                        }

                        if (!_web.Exists)
                        {
                            _web.Dispose();
                            _web = null;
                            throw new System.IO.FileNotFoundException();
                        }

                        // Set after both checks pass, so Dispose only releases a web that was
                        // fully accepted.
                        _webNeedsDisposal = true;
                    }
                }

                return _web;
            }
        }

        /// <summary>
        /// Gets the GUID of the SPWeb object.
        /// </summary>
        protected Guid WebID
        {
            get
            {
                if (_webID == Guid.Empty)
                {
                    _webID = DeserializeGuidParameter(SP_WEB_KEY);
                }

                return _webID;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// 将两个部分合并为一个 URL
        /// </summary>
        /// <param name="firstPart">首部分</param>
        /// <param name="secondPart">尾部分</param>
        /// <returns>合并后的 URL</returns>
        internal static string ConcatUrls(string firstPart, string secondPart)
        {
            // Joins two parts with exactly one slash at the seam. For example, "a/" with "/b"
            // gives "a/b", "a/" with "b" gives "a/b", "a" with "/b" gives "a/b" and "a" with "b"
            // gives "a/b". Null arguments throw.
            if (firstPart.EndsWith("/", StringComparison.OrdinalIgnoreCase))
            {
                if (secondPart.StartsWith("/", StringComparison.OrdinalIgnoreCase))
                {
                    firstPart = firstPart.TrimEnd("/".ToCharArray());
                }

                return firstPart + secondPart;
            }

            if (secondPart.StartsWith("/", StringComparison.OrdinalIgnoreCase))
            {
                return firstPart + secondPart;
            }

            return firstPart + "/" + secondPart;
        }

        public static SPObject Deserialize(string serializedValue)
        {
            return new SPObject(serializedValue);
        }
        
        public static SPObject Deserialize(string serializedValue, SPSite site)
        {
            return new SPObject(serializedValue, site);
        }
        
        public static SPObject Deserialize(string serializedValue, Guid siteID)
        {
            return new SPObject(serializedValue, siteID);
        }

        /// <summary>
        /// A missing or empty parameter gives Guid.Empty; text that is not a valid GUID gives
        /// INVALID_ID, so callers can tell "absent" from "bad".
        /// </summary>
        protected virtual Guid DeserializeGuidParameter(string paramName)
        {
            string guidStr = DeserializeParameter(paramName);

            if (string.IsNullOrEmpty(guidStr))
            {
                return Guid.Empty;
            }

            try
            {
                return new Guid(guidStr);
            }
            catch (Exception)
            {
                return INVALID_ID;
            }
        }

        /// <summary>
        /// Matches only at the start of the string. For example,
        /// "SPList:&lt;guid&gt;?SPWeb:&lt;guid&gt;" becomes SPList even though it also contains
        /// "SPWeb:".
        /// </summary>
        protected virtual void DeserializeObjectType()
        {
            if (!string.IsNullOrEmpty(_serializedValue))
            {
                for (int i = 0; i < Keys.Length; i++)
                {
                    if (_serializedValue.StartsWith(Keys[i].Key + ":"))
                    {
                        _nodeType = Keys[i].Value;
                        break;
                    }
                }
            }
        }

        protected virtual string DeserializeParameter(string paramName)
        {
            return DeserializeParameter(_serializedValue, paramName);
        }

        /// <summary>
        /// Takes the text after the first "paramName:" up to the next "?", or up to the end of the
        /// string. For "SPFile:F1?SPWeb:W1", SPFile starts at 7 and the "?" is at 9, giving "F1".
        /// SPWeb starts at 16 with no later "?", so the count is 18 − 16 = 2, giving "W1". The
        /// match is case-sensitive.
        /// </summary>
        public static string DeserializeParameter(string serializedValue, string paramName)
        {
            if (string.IsNullOrEmpty(serializedValue))
            {
                return string.Empty;
            }

            // Find the beginning of the value
            int valueBegin = serializedValue.IndexOf(paramName + ":");
            if (valueBegin == -1)
            {
                return string.Empty;
            }

            // Find the end of the value
            valueBegin += paramName.Length + KEY_VALUE_SEPARATOR.Length;
            int valueEnd = serializedValue.IndexOf(PARAMETERS_SEPARATOR, valueBegin);
            int count = 0;
            if (valueEnd > valueBegin)
            {
                count = valueEnd - valueBegin;
            }
            else
            {
                count = serializedValue.Length - valueBegin;
            }
            return serializedValue.Substring(valueBegin, count);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only references this instance opened are disposed when called from Dispose. The
        /// finalizer path, where isDisposing is false, just drops the references.
        /// </summary>
        private void Dispose(bool isDisposing)
        {
            if (!_isDisposed)
            {
                if (isDisposing)
                {
                    if (_webNeedsDisposal && (_web != null))
                    {
                        _web.Dispose();
                        _webNeedsDisposal = false;
                    }

                    if (_siteNeedDisposal && (_site != null))
                    {
                        _site.Dispose();
                        _siteNeedDisposal = false;
                    }
                }

                _web = null;
                _site = null;
                _isDisposed = true;
            }
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            if (object.ReferenceEquals(this, obj))
            {
                return true;
            }

            SPObject fsObj = obj as SPObject;
            if ((object)fsObj == null)
            {
                return false;
            }

            // Two objects are equal when their serialized strings match exactly, so a deserialized
            // value and an object built from the same item are equal only if the strings are
            // identical.
            return Serialize().Equals(fsObj.Serialize(), StringComparison.Ordinal);
        }

        ~SPObject()
        {
            Dispose(false);
        }

        /// <summary>
        /// Opens a site and web from the absolute form of fileUrl and returns the SPFile or
        /// SPFolder found there. Reading Name is what confirms the item exists. When throwError is
        /// false, failures yield null instead of a FileNotFoundException.
        /// </summary>
        public static object GetFileOrFolderByUrl(string fileUrl, bool throwError)
        {            
            object result = null;
            string fullUrl = Utility.Url.GetAbsoluteUrl(fileUrl, SPContext.Current.Site);

            SecurityUtility.RunWithoutAccessDenied
            (
                delegate
                {
                    try
                    {
                        using (SPSite site = new SPSite(fullUrl))
                        {
                            using (SPWeb web = site.OpenWeb())
                            {
                                // Any exception while opening or resolving is swallowed, and the
                                // null result is handled by the checks below.
                                result = web.GetFileOrFolderObject(fileUrl);
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }

                    if ((result == null) && (throwError))
                    {
                        throw new System.IO.FileNotFoundException();
                    }

                    try
                    {
                        if (result is SPFile)
                        {
                            string temp = ((SPFile)result).Name;
                        }
                        else if (result is SPFolder)
                        {
                            string temp = ((SPFolder)result).Name;
                        }
                        else
                        {
                            if (throwError)
                            {
                                throw new System.IO.FileNotFoundException();
                            }
                        }
                    }
                    catch (System.IO.FileNotFoundException e)
                    {
                        result = null;
                        if (throwError)
                        {
                            throw e;
                        }
                    }
                }
            );


            return result;
        }

        /// <summary>
        /// Uses the same serialized string as Equals, so equal objects always have equal hash
        /// codes.
        /// </summary>
        public override int GetHashCode()
        {
            return Serialize().GetHashCode();
        }

        /// <summary>
        /// Leaves _iconUrl empty when Web is null or the list or file is missing, so the IconUrl
        /// getter tries again on the next read.
        /// </summary>
        protected virtual void GetIconInfo()
        {
            SPWeb currentWeb = null;

            if (Web != null)
            {
                switch (ObjectType)
                {
                    case ESPObjectType.SPWeb:
                        // MapWebToIcon returns a pair whose First part is an icon file name under
                        // /_layouts/images/.
                        System.Web.UI.Pair iconUrl = SPUtility.MapWebToIcon(Web);
                        if (iconUrl != null)
                        {
                            _iconUrl = ConcatUrls("/_layouts/images/", (string)iconUrl.First);
                        }
                        else
                        {
                            _iconUrl = "/_layouts/Images/SharePointFoundation16.png";
                        }
                        return;
                    case ESPObjectType.SPList:
                        if (List != null)
                        {
                            _iconUrl = List.ImageUrl;
                        }
                        return;
                    case ESPObjectType.SPFolder:
                        if (Folder != null)
                        {
                            _iconUrl = "/_layouts/Images/folder.gif";
                        }
                        return;
                    case ESPObjectType.SPFile:
                        if (File != null)
                        {
                            currentWeb = File.ParentFolder.ParentWeb;
                            string progID = string.Empty;
                            try
                            {
                                // Reading ProgID can throw an SPException, which falls back to an
                                // empty ProgID so the icon is mapped from the file URL alone.
                                progID = (File.ProgID == null) ? string.Empty : File.ProgID;
                            }
                            catch (SPException)
                            {
                                progID = string.Empty;
                            }
                            _iconUrl = ConcatUrls("/_layouts/images/", SPUtility.MapToIcon(currentWeb, File.ServerRelativeUrl, progID));                        
                        }
                        return;
                    default:

                        break;
                }

                // Reached only for a type with no case above.
                _iconUrl = "/_layouts/Images/warn_lg.gif";
            }
        }

        public static bool operator ==(SPObject x, SPObject y)
        {
            // Two nulls are equal, and a null on only one side is unequal; otherwise this defers
            // to Equals.
            return ((object.Equals(x, null) && object.Equals(y, null)) || (!object.Equals(x, null) && x.Equals(y)));
        }

        public static bool operator !=(SPObject x, SPObject y)
        {
            return ((object.Equals(x, null) && !object.Equals(y, null)) || (!object.Equals(x, null) && !x.Equals(y)));
        }

        /// <summary>
        /// Serializes this SPObject displayed in tree view.
        /// </summary>
        /// <returns>The serialized string of this SPObject.</returns>
        public virtual string Serialize()
        {
            // The result is cached once built, and a deserialized instance returns its original
            // string unchanged.
            if (string.IsNullOrEmpty(_serializedValue))
            {
                switch (ObjectType)  
                {
                    case ESPObjectType.SPWeb:
                        _serializedValue = SerializeWebID();
                        break;
                    case ESPObjectType.SPList:
                        _serializedValue = SerializeListID();
                        break;
                    case ESPObjectType.SPFolder:
                        _serializedValue = SerializeFolderID();
                        break;
                    case ESPObjectType.SPFile:
                        _serializedValue = SerializeFileID();
                        break;
                    default:
                        _serializedValue = string.Empty;
                        break;
                }
            }
            return _serializedValue;
        }

        protected virtual string SerializeFileID()
        {
            // Uses the raw fields, not the lazy ID getters, so this format applies to objects
            // built from live SharePoint objects. The site GUID is not included, and that is why
            // the Deserialize overloads accept a site.
            return "SPFile" + ":" + _fileID.ToString() + "?" + SerializeWebID();
        }

        protected virtual string SerializeFolderID()
        {
            return "SPFolder" + ":" + _folderID.ToString() + "?" + SerializeWebID();
        }

        protected virtual string SerializeListID()
        {
            return "SPList" + ":" + _listID.ToString() + "?" + SerializeWebID();
        }

        /// <summary>
        /// Serializes this SPObject to a string describing this SPWeb.
        /// </summary>
        /// <returns>The serialized string.</returns>
        protected virtual string SerializeWebID()
        {
            return "SPWeb" + ":" + _webID.ToString();
        }

        /// <summary>
        /// Serializes a SPObject to a new JavaScript SPObject object.
        /// </summary>
        /// <returns>The serialized JavaScript SPObject object in string.</returns>
        public virtual string ToJavaScript()
        {
            string strRes = string.Empty;

            // An invalid object yields an empty string. Otherwise each field is escaped with
            // QuoteString before being placed in the quoted DocItem constructor call.
            if (IsValide)
            {
                string strItemToolTip = Title;
                strRes = string.Format("new DocItem(\"{0}\", \"{1}\", \"{2}\", \"{3}\")", new object[] { JavaScriptString.QuoteString(IconUrl), JavaScriptString.QuoteString(Url), JavaScriptString.QuoteString(Title), JavaScriptString.QuoteString(Serialize()) });
            }

            return strRes;
        }

        #endregion
    }
}
