/*
 * Registers client scripts and stylesheets for ASP.NET controls. When the AJAX ScriptManager type
 * is loaded, scripts go through it by reflection; otherwise they go through Page.ClientScript. The
 * ScriptManager type is looked up by name across the loaded assemblies, so nothing here binds to
 * it at compile time. Scripts come either from embedded web resources chosen by a bit mask or from
 * startup code keyed per control. Stylesheets, whether a URL, an embedded resource or raw CSS
 * text, are added as child controls of the page header or of the host control, and a key stored on
 * those controls keeps each one from being added twice.
 */
using System;
using System.Web.UI;
using System.Reflection;
using System.Web;

namespace Jaldevex.Common.Common
{
	public class WebResourceManager
	{
		/// <summary>
		/// Single-bit values that are OR-ed together into the mask passed to
		/// RegisterCommonScriptResource.
		/// </summary>
		public enum EResourceScript
		{
			Debug = 1073741824,
			JQuery = 0x1,
			MoveManager = 0x2,
			Util = 0x4,
		}

		#region private methods
		private static Type GetAtlasScriptManagerType()
		{
			return GetTypeByTypeName("System.Web.UI.ScriptManager");
		}

		/// <summary>
		/// Returns the first match among the assemblies loaded in the current AppDomain, or null
		/// when none defines the name; the name must be the full namespace-qualified type name.
		/// </summary>
		private static Type GetTypeByTypeName(string sTypeName)
		{
			Type type = null;
			Assembly[] assemblys = AppDomain.CurrentDomain.GetAssemblies();
			foreach (Assembly assembly in assemblys)
			{
				type = assembly.GetType(sTypeName);
				if (type != null)
					return type;
			}
			return type;
		}

		#endregion

		/// <summary>
		/// Returns true only when the page is posting back and a ScriptManager on it reports an
		/// asynchronous postback. A null page, a first request, a missing ScriptManager type or
		/// instance, or any exception from the reflective calls all give false.
		/// </summary>
		public static bool IsAjaxAsyncPostBack(System.Web.UI.Page page)
		{
			bool bResult = false;
			if (page != null && page.IsPostBack)
			{
				Type scriptManagerType = GetAtlasScriptManagerType();
				if (scriptManagerType == null)
					return bResult;

				Type[] getCurrentParameters = new Type[] { typeof(Page) };
				MethodInfo methodInfo = scriptManagerType.GetMethod("GetCurrent", getCurrentParameters);
				object[] parameters = new object[] { page };
				try
				{
					object scriptManager = methodInfo.Invoke(null, parameters);
					if (scriptManager != null)
					{
						object result = scriptManagerType.GetProperty("IsInAsyncPostBack").GetValue(scriptManager, null);
						bResult = (result != null && result is bool && (bool)result);
					}
				}
				catch (Exception) { }
			}
			return bResult;
		}

		#region

		/// <summary>
		/// Each flag is tested on its own. For example, JQuery | Util is 5: 5 &amp; 1 and 5 &amp; 4
		/// are non-zero while 5 &amp; 2 is zero, so jQuery and util.js are registered but
		/// abmovemgr.js is not.
		/// </summary>
		public static void RegisterCommonScriptResource(Control ctrl, EResourceScript eResourceBitMask)
		{
			if (((int)eResourceBitMask & (int)EResourceScript.JQuery) != 0) {
				RegisterJQueryScriptResource(ctrl);
			}
			if (((int)eResourceBitMask & (int)EResourceScript.MoveManager) != 0)
				RegisterScriptResource(ctrl, typeof(WebResourceManager), "Jaldevex.SharePoint.Common.Controls.Common.Scripts.abmovemgr.js");
			if (((int)eResourceBitMask & (int)EResourceScript.Util) != 0)
				RegisterScriptResource(ctrl, typeof(WebResourceManager), "Jaldevex.SharePoint.Common.Controls.Common.Scripts.util.js");
		}

		/// <summary>
		/// The key is built from the control's ClientID, so each control instance gets one
		/// construction script per type, and a second call for the same control and type reuses
		/// that key.
		/// </summary>
		public static void RegisterControlConstructionCode(Control ctrl, Type type, string code)
		{
			RegisterStartupScript(ctrl, type, ctrl.ClientID + "_construction", code);
		}

		//==================== Register CSS ==========================
		public static void RegisterCSS(Control ctrl, string url)
		{
			// The URL serves as its own key, and this overload checks both the page header and the
			// control's own children before adding a link to the header.
			if (!CSSRegisterManager.IsRegistered(ctrl, url)) {
				CSSRegisterManager.RegisterCSS(ctrl, url, url, false);
			}
		}

		public static void RegisterCSS(Control ctrl, string url, bool duringRendering)
		{
			// Unlike the two-argument overload, only the location chosen by duringRendering is
			// checked, so the same URL can end up once in the header and once under the control.
			if (!CSSRegisterManager.IsRegistered(ctrl, url, duringRendering)) {
				CSSRegisterManager.RegisterCSS(ctrl, url, url, duringRendering);
			}
		}

		public static void RegisterCSSResource(Control ctrl, Type type, string resourceName)
		{
			// The key is the resource name rather than the generated URL, so the resource is added
			// once however its URL is built; the link goes into the page header.
			if (!CSSRegisterManager.IsRegistered(ctrl, resourceName)) {
				string url = ctrl.Page.ClientScript.GetWebResourceUrl(type, resourceName);
				CSSRegisterManager.RegisterCSS(ctrl, resourceName, url, false);
			}
		}

		public static void RegisterCSSResource(Control ctrl, Type type, string resourceName, bool duringRendering)
		{
			if (!CSSRegisterManager.IsRegistered(ctrl, resourceName, duringRendering)) {
				string url = ctrl.Page.ClientScript.GetWebResourceUrl(type, resourceName);
				CSSRegisterManager.RegisterCSS(ctrl, resourceName, url, duringRendering);
			}
		}

		public static void RegisterCSSString(Control ctrl, string css)
		{
			// The CSS text doubles as its key, so identical text is appended only once, into the
			// header's style block.
			RegisterCSSString(ctrl, css, css, false);
		}

		public static void RegisterCSSString(Control ctrl, string key, string css, bool duringRendering)
		{
			if (!CSSRegisterManager.IsRegistered(ctrl, key, duringRendering)) {
				CSSRegisterManager.RegisterCSSString(ctrl, key, css, duringRendering);
			}
		}

		//===============================================================

		public static void RegisterJQueryScriptResource(Control ctrl)
		{
			RegisterScriptResource(ctrl, typeof(WebResourceManager), "Jaldevex.SharePoint.Common.Controls.Common.Scripts.jquery-1.3.2.min.js");
		}

		/// <summary>
		/// Registers an embedded script through ScriptManager.RegisterClientScriptResource and
		/// returns true on success, or when this path has already registered it. An empty client
		/// script block keyed by the resource name is the marker checked at the start; it is set
		/// only after the reflective call succeeds. A missing ScriptManager type or method, or an
		/// exception, returns false so the caller can fall back to ClientScript.
		/// </summary>
		private static bool RegisterResourceInAtlasScriptManager(Control ctrlHost, string sResourcePath, Type type)
		{
			bool bResult = ctrlHost.Page.IsClientScriptBlockRegistered(sResourcePath);
			if (!bResult)
			{
				Type scriptManagerType = GetAtlasScriptManagerType();
				if (scriptManagerType == null)
					return bResult;

				#region Type[] parameters
				Type[] parameters = new Type[] { typeof(Control), typeof(Type), typeof(string) };
				#endregion
				MethodInfo methodInfo = scriptManagerType.GetMethod("RegisterClientScriptResource", parameters);
				if (methodInfo == null)
					return bResult;

				#region object[] @params
				object[] @params = new object[] {
					ctrlHost,
					type,
					sResourcePath
				};
				#endregion

				try
				{
					methodInfo.Invoke(null, @params);
					ctrlHost.Page.RegisterClientScriptBlock(sResourcePath, "");
					bResult = true;
				}
				catch (Exception) { }
			}
			return bResult;
		}

		public static void RegisterScriptResource(Control ctrl, Type type, string resourceName)
		{
			// The ClientScript fallback runs only when the ScriptManager path did not register the
			// resource.
			bool bIsRegistered = RegisterResourceInAtlasScriptManager(ctrl, resourceName, type);
			if (!bIsRegistered)
				ctrl.Page.ClientScript.RegisterClientScriptResource(type, resourceName);
		}

		//Register Script
		public static void RegisterStartupScript(Control ctrl, Type type, string key, string code)
		{
			// Outside an asynchronous postback the ScriptManager path reports false, and the
			// script goes through ClientScript with script tags added. During a partial postback,
			// only scripts registered with the ScriptManager reach the client.
			bool bIsRegistered = RegisterStartupScriptInAtlasScriptManager(ctrl, key, code, type);
			if (!bIsRegistered)
				ctrl.Page.ClientScript.RegisterStartupScript(type, key, code, true);
		}

		private static bool RegisterStartupScriptInAtlasScriptManager(Control ctrlHost, string sKey, string sHTML, Type type)
		{
			bool bResult = false;
			Type scriptManagerType = GetAtlasScriptManagerType();
			// ScriptManager is used only during an asynchronous postback; the final true argument
			// asks it to wrap the code in script tags.
			if (scriptManagerType != null && IsAjaxAsyncPostBack(ctrlHost.Page))
			{
				Type[] paraTypes = { typeof(Control), typeof(Type), typeof(string), typeof(string), typeof(bool) };
				MethodInfo methodInfo = scriptManagerType.GetMethod("RegisterStartupScript", paraTypes);
				if (methodInfo == null)
					return bResult;
				object[] paras = new object[] { ctrlHost, type, sKey, sHTML, true };
				try
				{
					methodInfo.Invoke(null, paras);
					bResult = true;
				}
				catch (Exception) { }
			}
			return bResult;
		}
		#endregion

		#region RegisterManager

		/// <summary>
		/// Keeps stylesheet registrations as child controls of the page header or of a host control
		/// and finds them again by key. IsRegistered scans only the direct children of the chosen
		/// collection. Any header lookup needs Page.Header, so the page must have a server-side
		/// head element unless duringRendering is true.
		/// </summary>
		private static class CSSRegisterManager
		{
			/// <summary>
			/// Marks the controls this manager inserts, so key lookups ignore every other child
			/// control.
			/// </summary>
			private interface IResourceRegisterer
			{
				bool IsRegistered(string key);
			}

			public static bool IsRegistered(Control host, string key)
			{
				// True if the key is present in either the header or the host's own children.
				return (IsRegistered(host, key, false) || IsRegistered(host, key, true));
			}

			public static bool IsRegistered(Control host, string key, bool duringRendering)
			{
				ControlCollection col = duringRendering ? host.Controls : host.Page.Header.Controls;
				foreach (Control c in col)
				{
					IResourceRegisterer register = c as IResourceRegisterer;
					if (register != null) {
						if (register.IsRegistered(key))
							return true;
					}
				}
				return false;
			}

			private static void Register(Control host, string key, Control ctrlCSS, bool duringRendering)
			{
				// The wrapper holds the key and renders only its children, so the link appears
				// without extra markup. With duringRendering set, the link is rendered where the
				// host control renders.
				ControlWithUniqueKey wrapperCtrl = new ControlWithUniqueKey(key);
				wrapperCtrl.Controls.Add(ctrlCSS);
				if (duringRendering)
					host.Controls.Add(wrapperCtrl);
				else
					host.Page.Header.Controls.Add(wrapperCtrl);
			}

			public static void RegisterCSS(Control host, string key, string url, bool duringRendering)
			{
				HtmlCSSLink cssCtrl = new HtmlCSSLink();
				cssCtrl.Href = url;

				Register(host, key, cssCtrl, duringRendering);
			}

			public static void RegisterCSSString(Control host, string key, string css, bool duringRendering)
			{
				// All CSS strings for one location share a single style block; if several exist,
				// the loop leaves the last one found.
				Control root = duringRendering ? host : host.Page.Header;
				UnionCSSStyleControl styleControl = null;
				int i = 0;
				for (i = 0; i < root.Controls.Count; ++i)
				{
					Control ctrl = root.Controls[i];
					if (ctrl is UnionCSSStyleControl)
					{
						styleControl = (UnionCSSStyleControl)ctrl;
					}
				}
				if (styleControl == null)
				{
					styleControl = new UnionCSSStyleControl();
					root.Controls.Add(styleControl);
				}
				// The style block also ignores duplicate keys, so text is appended only for a new
				// key.
				styleControl.RegisterCSSString(css, key);
			}

			private class ControlWithUniqueKey : Control, IResourceRegisterer
			{
				public ControlWithUniqueKey(string sKey)
				{
					_uniqueKey = sKey;
				}

				public bool IsRegistered(string key)
				{
					// The comparison is ordinal and case-sensitive, and a null or empty key never
					// matches.
					return (!string.IsNullOrEmpty(key) && key.Equals(_uniqueKey));
				}

				protected override void Render(HtmlTextWriter writer)
				{
					this.RenderChildren(writer);
				}

				private string _uniqueKey = "";
			}

			private class UnionCSSStyleControl : HtmlCSSStyle, IResourceRegisterer
			{
				/// <summary>
				/// Keys match ignoring case here, unlike in ControlWithUniqueKey. An empty key
				/// never counts as registered, so CSS registered with an empty key is appended on
				/// every call.
				/// </summary>
				public bool IsRegistered(string key)
				{
					if (_uniqueKeys != null && !string.IsNullOrEmpty(key))
					{
						for (int i = 0; i < _uniqueKeys.Count; ++i)
						{
							if (key.Equals(_uniqueKeys[i], StringComparison.InvariantCultureIgnoreCase))
								return true;
						}
					}
					return false;
				}

				public void RegisterCSSString(string css, string key)
				{
					if (!IsRegistered(key))
					{
						// Each new string is appended to the block's existing text, so rules
						// appear in registration order.
						this.InnerText += css;
						if (_uniqueKeys == null)
							_uniqueKeys = new System.Collections.Generic.List<string>();
						_uniqueKeys.Add(key);
					}
				}

				private System.Collections.Generic.List<string> _uniqueKeys;
			}
		}		
		#endregion
	}
}
