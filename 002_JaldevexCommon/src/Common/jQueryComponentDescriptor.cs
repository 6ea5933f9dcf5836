/*
 * Builds a jQuery plugin call as a JavaScript string, wrapped in a document-ready handler, that
 * targets one element by ID and passes an options object. Properties and event handlers are
 * collected in sorted lists through AddProperty and AddEvent. GetScript, reached through ToString,
 * then emits the properties first, with values serialized through JavaScriptSerializer, followed
 * by the events as raw code.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Jaldevex.Common.Common
{
    public class jQueryComponentDescriptor
    {
        #region Fields

        private string _elementID;
        /// <summary>
        /// Sorted by key, so the emitted option order does not depend on the order of the Add
        /// calls.
        /// </summary>
        private SortedList<string, string> _events;
        private SortedList<string, object> _properties;
        private string _type;

        #endregion

        #region Constructors

        public jQueryComponentDescriptor(string type)
        {
            _type = type;

            _properties = new SortedList<string, object>();
            _events = new SortedList<string, string>();
        }

        public jQueryComponentDescriptor(string type, string elementID)
            :this(type)
        {
            _elementID = elementID;
        }

        #endregion

        #region Methods

        /// <summary>
        /// A repeated name replaces the earlier handler; a null or empty name throws
        /// NullReferenceException.
        /// </summary>
        public void AddEvent(string eventName, string fn)
        {
            if (string.IsNullOrEmpty(eventName))
            {
                throw new NullReferenceException();
            }
            _events[eventName] = fn;
        }

        public void AddProperty(string propertyName, object value)
        {
            if (string.IsNullOrEmpty(propertyName))
            {
                throw new NullReferenceException();
            }
            _properties[propertyName] = value;
        }

        /// <summary>
        /// Lowercases the pattern, then collapses each non-overlapping "yy" to "y". For example,
        /// "dd.MM.yyyy" becomes "dd.mm.yy" and "M/d/yy" becomes "m/d/y".
        /// </summary>
        public static string GetjQueryShortDateFormat(string shortDateFormat)
        {
            return shortDateFormat.ToLowerInvariant().Replace("yy", "y");
        }

        protected string GetScript()
        {
            StringBuilder scriptBuilder = new StringBuilder();

            // NOTE: open document ready handler for jQuery
            scriptBuilder.Append("jQuery(function() {");

            // NOTE: get reference to the jQuery element
            scriptBuilder.Append("jQuery('#" + ElementID + "')");

            // NOTE: add call of the component function
            scriptBuilder.Append("." + _type);

            // NOTE: append parameters to the jQuery function
            scriptBuilder.Append("(");


            // With no properties and no events the call gets no argument. For example, type
            // "datepicker" on element "d1" gives jQuery(function()
            // {jQuery('#d1').datepicker();});.
            if (_properties.Count>0 || _events.Count>0)
            {
                scriptBuilder.Append("{");
                
                if (_properties.Count>0)
                {
                    bool isFirstProperty = true;
                    foreach(var pair in _properties)
                    {
                        if(isFirstProperty)
                        {
                            isFirstProperty = false;
                        }
                        else
                        {
                            scriptBuilder.Append(",");
                        }

                        scriptBuilder.Append(pair.Key);
                        scriptBuilder.Append(":");
                        // Keys are written unquoted while values go through JavaScriptSerializer,
                        // so a property name appears in the script exactly as added.
                        scriptBuilder.Append(JavaScriptSerializer.Serialize(pair.Value));
                    }
                }
                if(_events.Count>0)
                {
                    // A separator between the last property and the first event is needed only
                    // when both lists have entries.
                    if (_properties.Count> 0)
                    {
                        scriptBuilder.Append(",");
                    }

                    bool isFirstEvent = true;
                    foreach (var pair in _events)
                    {
                        if (isFirstEvent)
                        {
                            isFirstEvent = false;
                        }
                        else
                        {
                            scriptBuilder.Append(",");
                        }
                        scriptBuilder.Append(pair.Key);
                        scriptBuilder.Append(":");
                        // Event handlers are emitted as given, so a function expression reaches the
                        // plugin as a function.
                        scriptBuilder.Append(pair.Value);
                    }
                }

                scriptBuilder.Append("}");
            }

            // NOTE: close jQuery function
            scriptBuilder.Append(");");

            // NOTE: close document ready handler for jQuery
            scriptBuilder.Append("});");

            return scriptBuilder.ToString();

        }

        #endregion

        #region Methods

        /// <summary>
        /// Lets the descriptor be concatenated straight into page output as its script.
        /// </summary>
        public override string ToString()
        {
            return GetScript();
        }

        #endregion

        #region Properties

        /// <summary>
        /// Set only by the two-argument constructor; otherwise it is null and the selector becomes
        /// '#' alone.
        /// </summary>
        public string ElementID
        {
            get
            {
                return _elementID;
            }
        }

        #endregion

    }
}
