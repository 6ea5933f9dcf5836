/*
 * Keeps a set of string settings in an SPWeb property bag, one property per key, with typed get
 * and set helpers and a default for each key. The non-generic base holds the values in a
 * dictionary that LoadData fills from a web and SaveData writes back. A key that is missing from
 * the dictionary, or that holds an empty string, reads as its default. The generic layer adds
 * static factories that create T and call LoadData against the site collection's root web,
 * elevating privileges for sub-webs or for users without ViewFormPages. It also adds a Save that
 * writes the values, persists them and reloads.
 */
using System;
using System.Collections.Generic;
using Microsoft.SharePoint;

namespace Jaldevex.Common.AD
{
    public abstract class WebCustomSettings
    {
        /// <summary>
        /// Holds only the keys that were loaded with a non-empty value or set explicitly. It is
        /// null until first needed, and IsDefault treats null or empty as default.
        /// </summary>
        private Dictionary<string, string> _values;
        private SPWeb _web;

        /// <summary>
        /// Defines the full set of keys and their fallback values. LoadData and SaveData iterate it
        /// and GetPropertyValue indexes it, so every key that is read must appear here or the
        /// lookup throws KeyNotFoundException.
        /// </summary>
        protected abstract Dictionary<string, string> DefaultValues { get; }

        /// <summary>
        /// Prefix joined to each key to form the property-bag name; for example, prefix "abc_" and
        /// key "Enabled" give "abc_Enabled".
        /// </summary>
        protected abstract string KEY { get; }

        /// <summary>
        /// Outside a SharePoint request the web stays null until LoadData assigns one.
        /// </summary>
        public WebCustomSettings()
        {
            if (SPContext.Current != null)
            {
                _web = SPContext.Current.Web;
            }
        }

        private void EnsureDictionary()
        {
            if (_values == null)
                _values = new Dictionary<string, string>();
        }

        protected bool GetBoolPropertyValue(string key)
        {
            string str = GetPropertyValue(key);

            // Only the exact string "1" is true, matching the "1" or "0" written by
            // SetBoolPropertyValue; "true" or "0" read as false.
            return !string.IsNullOrEmpty(str) && str == "1";
        }

        protected int GetIntPropertyValue(string key)
        {
            string temp = GetPropertyValue(key);

            return ConvertUtility.ConvertStringToInteger(temp, 0);
        }

        /// <summary>
        /// Falls back to the default both when the key was never stored and when it holds an empty
        /// string, so an empty value never wins over a non-empty default.
        /// </summary>
        protected string GetPropertyValue(string key)
        {
            string value = "";

            EnsureDictionary();

            if (_values.ContainsKey(key))
            {
                value = _values[key];
            }

            // NOTE: if value is empty, try get default value
            if (string.IsNullOrEmpty(value))
            {
                value = DefaultValues[key];
            }

            return value;
        }

        protected string GetValueStringRepresentative(object value)
        {
            // Null passes through as null; only Boolean and Int32 are handled, and any other type
            // throws NotSupportedException.
            if (null == value) return null;

            if (value is Boolean)
            {
                return ((Boolean)value) ? "1" : "0";
            }
            else if (value is Int32)
            {
                return ConvertUtility.ConvertIntegerToString((Int32)value);
            }
            else
            {
                throw new NotSupportedException();
            }
        }

        protected internal virtual void LoadData(SPWeb web)
        {
            EnsureDictionary();

            _web = web;

            // Only keys listed in DefaultValues are read, so other properties that share the
            // prefix are ignored.
            foreach (KeyValuePair<string, string> keyValue in DefaultValues)
            {
                string key = keyValue.Key;

                string value = web.Properties[KEY + key] ?? "";

                // Empty or missing properties are not added, so a web with nothing stored leaves
                // the dictionary empty and IsDefault true.
                if (!string.IsNullOrEmpty(value))
                {
                    SetPropertyValue(key, value);
                }
            }
        }

        protected internal virtual void SaveData(SPWeb web)
        {
            // Nothing is written when no value was ever loaded or set.
            if (_values != null)
            {
                foreach (KeyValuePair<string, string> keyValue in DefaultValues)
                {
                    string key = keyValue.Key;
                    string defaultValue = keyValue.Value;

                    string value = GetPropertyValue(key);

                    // An empty value or one equal to its default is written as null, so defaults
                    // are not stored. For example, with default "0", the value "0" stores null and
                    // the value "1" stores "1".
                    web.Properties[KEY + key] = (!string.IsNullOrEmpty(value) && value != defaultValue)
                                    ? value : null;
                }
            }
        }

        protected void SetBoolPropertyValue(string key, bool value)
        {
            string temp = GetValueStringRepresentative(value);

            SetPropertyValue(key, temp);
        }

        protected void SetIntPropertyValue(string key, int value)
        {
            string temp = ConvertUtility.ConvertIntegerToString(value);

            SetPropertyValue(key, temp);
        }

        protected void SetPropertyValue(string key, string value)
        {
            EnsureDictionary();

            if (_values.ContainsKey(key))
            {
                _values[key] = value;
            }
            else
            {
                _values.Add(key, value);
            }
        }

        /// <summary>
        /// True until a value is loaded or set; a key explicitly set to the same text as its
        /// default still counts as non-default here.
        /// </summary>
        public bool IsDefault
        {
            get
            {
                if(null!=_values)
                {
                    return (0==_values.Count);
                }
                return true;
            }
        }

        protected SPWeb Web
        {
            get
            {
                return _web;
            }
            private set
            {
                _web = value;
            }
        }
    }

    public abstract class WebCustomSettings<T> : WebCustomSettings where T : WebCustomSettings , new()
    {
        #region Fields

        private string _errorMessage;
        private bool _isValid;

        #endregion

        #region Constructors

        public WebCustomSettings()
        {
            _errorMessage = "";
        }

        #endregion

        #region Methods

        /// <summary>
        /// Both paths create a fresh T loaded from the site collection's root web; nothing is
        /// cached between calls.
        /// </summary>
        public static T EnsureSettings(SPWeb web, bool loadWithPrivileges, bool force)
        {
            if (loadWithPrivileges)
            {
                return LoadWithPrivileges(web);
            }
            else
            {
                return Load(web);
            }
        }

        public static T GetCurrent()
        {
            return GetCurrent(SPContext.Current.Web);
        }

        public static T GetCurrent(SPWeb web)
        {
            // Users without ViewFormPages take the elevated load path.
            bool canViewFormPages = web.DoesUserHavePermissions(SPBasePermissions.ViewFormPages);

            return GetCurrent(web, !canViewFormPages);
        }

        public static T GetCurrent(SPWeb web, bool loadWithPrivileges)
        {
            return EnsureSettings(web, loadWithPrivileges, false);
        }

        private static T Load(SPWeb web)
        {
            SPSecurity.CodeToRunElevated codeToRunElevated = null;

            T settings = default(T);

            // A root web is read with the caller's own rights; any sub-web is redirected to the
            // root web under elevation, so all webs in the site collection share one set of
            // settings.
            if (web.IsRootWeb)
            {
                settings = LoadSettings(web);
            }
            else
            {
                if (null==codeToRunElevated)
                {
                    codeToRunElevated = delegate()
                    {
                        // A new SPSite is opened by ID inside the elevated delegate, so the root
                        // web is reached with elevated rights rather than through the caller's
                        // objects.
                        using (SPSite site = new SPSite(web.Site.ID))
                        {
                            SPWeb rootWeb = site.RootWeb;

                            settings = LoadSettings(rootWeb);
                        }
                    };
                }
                SecurityUtility.RunWithElevatedPrivileges(codeToRunElevated);
            }

            return settings;
        }

        private static T LoadSettings(SPWeb web)
        {
            // Needs T's parameterless constructor, which also runs the base constructor that picks
            // up the context web before LoadData replaces it.
            T settings = new T();

            settings.LoadData(web);

            return settings;
        }

        private static T LoadWithPrivileges(SPWeb web)
        {
            //NOTE: get settings
            T settings = default(T);
            // Unlike Load, this path reopens even a root web under elevation.
            SecurityUtility.RunWithElevatedPrivileges
            (
                delegate()
                {
                    using (SPSite site = new SPSite(web.Site.ID))
                    {
                        SPWeb rootWeb = site.RootWeb;

                        settings = Load(rootWeb);
                    }
                }
            );

            return settings;
        }

        /// <summary>
        /// Writes into the given web's property bag; Properties.Update and web.Update are what
        /// persist the change to the database.
        /// </summary>
        public void Save(SPWeb web)
        {
            SaveData(web);

            web.Properties.Update();
            web.Update();

            EnsureSettings(web, false, true);

        }

        /// <summary>
        /// The base rule accepts everything; IsValid stays false until Validate runs.
        /// </summary>
        public virtual void Validate()
        {
            IsValid = true;
        }

        #endregion

        #region Properties

        public string ErrorMessage
        {
            get
            {
                return _errorMessage;
            }
            protected set
            {
                _errorMessage = value;
            }
        }

        public bool IsValid
        {
            get
            {
                return _isValid;
            }
            protected set
            {
                _isValid = value;
            }
        }

        #endregion
    }
}
