/*
 * Stages a SharePoint field's settings until the field has a non-empty Id, then folds them into
 * its SchemaXml alongside a set of registered custom properties. A column class registers property
 * names, calls Init to load their saved values, and reads or writes them through GetPropertyValue
 * and SetPropertyValue. The attribute, choice and validation setters either edit SchemaXml at once
 * or, for a field with an empty Id, park the value under the current ContextId. BeforeUpdate
 * pushes property values into custom properties and applies the parked values. AfterUpdate drops
 * the parked values and reloads, and OnUpdated copies properties into attributes again for a field
 * that lives in a list.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Globalization;
using System.Web;
using System.Xml;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System.Collections.Specialized;

namespace Jaldevex.Common
{
    /// <summary>
    /// Keeps a field's custom properties, attributes, choices and validation in static per-request
    /// tables until the field has a real Id, then writes them into its SchemaXml. The tables are
    /// concurrent dictionaries, shared by every request in the process.
    /// </summary>
    public class CommonFieldHelper
    {
        private SPField _field;
        /// <summary>
        /// Properties registered through RegisterFieldProperty or RegisterFieldCustomProperty, in
        /// registration order. BeforeUpdate, Init and the attribute copy and removal all walk this
        /// list, so a name that is not registered here is never synced to custom properties or
        /// attributes.
        /// </summary>
        private List<FieldProperty> _fieldCustomPropertyNames;
        /// <summary>
        /// Set while OnUpdated copies properties to attributes, so an OnUpdated call that arrives
        /// during that copy returns without copying again; BeforeUpdate and AfterUpdate clear it.
        /// </summary>
        private bool _fieldUpdating;
        /// <summary>
        /// Property values read when nothing is staged for the context. Init loads them from the
        /// field's custom properties, and the Properties getter creates the dictionary empty on
        /// first use.
        /// </summary>
        private Dictionary<string, object> _properties;

        /// <summary>
        /// Staged property values keyed by ContextId. The key carries no field identity, so every
        /// helper used under the same SPContext reads and writes the same entry.
        /// </summary>
        private static IDictionary<int, Dictionary<string, object>> staticPropertyList = 
            new ConcurrentDictionary<int, Dictionary<string, object>>();
        
        /// <summary>
        /// Staged SchemaXml attributes per ContextId; a null value makes ConfigureSchemaXml remove
        /// that attribute.
        /// </summary>
        private static IDictionary<int, Dictionary<string, object>> staticFieldAttributeList =
            new ConcurrentDictionary<int, Dictionary<string, object>>();

        /// <summary>
        /// Staged choice list per ContextId; a later SetFieldChoicesValue replaces the whole
        /// collection rather than merging into it.
        /// </summary>
        private static IDictionary<int, StringCollection> staticFieldChoices =
            new ConcurrentDictionary<int, StringCollection>();

        /// <summary>
        /// Staged validation per ContextId as a formula (Key) and message (Value) pair, replaced
        /// whole on each set.
        /// </summary>
        private static IDictionary<int, KeyValuePair<string, string>> staticFieldValidations =
            new ConcurrentDictionary<int, KeyValuePair<string, string>>();
        

        /// <summary>
        /// The field is held by reference, and every schema edit reads and writes its SchemaXml. No
        /// property is registered yet, so Init and BeforeUpdate have nothing to process until a
        /// Register method is called.
        /// </summary>
        public CommonFieldHelper(SPField field)
        {
            _field = field;
            _fieldCustomPropertyNames = new List<FieldProperty>();
        }

        public void AfterFieldAdded()
        {
            TryCatch.Run(() => { Field.Update(); });
        }

        /// <summary>
        /// Pairs a registered property name with the value to write to the attribute when the
        /// property itself is null, and with the rule for whether the property is mirrored into a
        /// SchemaXml attribute.
        /// </summary>
        private class FieldProperty
        {
            public FieldProperty(string propertyName, EAttributeDuplicationType duplicationType)
                : this(propertyName, null, duplicationType)
            {
            }

            public FieldProperty(string propertyName, object defaultValue, EAttributeDuplicationType duplicationType)
            {
                Name = propertyName;
                DefaultValue = defaultValue;
                DuplicationType = duplicationType;
            }

            public object DefaultValue { get; set; }

            public EAttributeDuplicationType DuplicationType { get; set; }

            public string Name { get; set; }
        }

        /// <summary>
        /// In a list, Always and OnDemand properties are copied into attributes and None is left
        /// alone; outside a list, None and OnDemand attributes are removed and Always is left as it
        /// is.
        /// </summary>
        private enum EAttributeDuplicationType
        {
            None,
            OnDemand,
            Always
        }

        /// <summary>
        /// Drops every staged entry for this context, including entries another helper staged in
        /// the same context. It then reloads Properties from the field's custom properties, so
        /// later reads come from the saved field.
        /// </summary>
        public void AfterUpdate()
        {
            _fieldUpdating = false;
            TryCatch.Run(() =>
                             {
                                 int ctxId = ContextId;

                                 if (staticPropertyList.ContainsKey(ctxId))
                                 {
                                     staticPropertyList.Remove(ctxId);
                                 }
                                 if (staticFieldAttributeList.ContainsKey(ctxId))
                                 {
                                     staticFieldAttributeList.Remove(ctxId);
                                 }
                                 if (staticFieldChoices.ContainsKey(ctxId))
                                 {
                                     staticFieldChoices.Remove(ctxId);
                                 }
                                 if (staticFieldValidations.ContainsKey(ctxId))
                                 {
                                     staticFieldValidations.Remove(ctxId);
                                 }
                                 Init();
                             });
        }

        /// <summary>
        /// Each registered property with a non-null value is written to the field's custom
        /// properties. The value comes from the staged entry when one exists for this context,
        /// otherwise from Properties, and a null leaves the existing custom property untouched.
        /// After that, the staged attributes, choices and validation are merged into SchemaXml.
        /// </summary>
        public void BeforeUpdate()
        {
            TryCatch.Run(() =>
                             {
                                 foreach (FieldProperty @fieldProperty in _fieldCustomPropertyNames)
                                 {
                                     var name = @fieldProperty.Name;
                                     object value = GetPropertyValue(name);
                                     if (value != null)
                                     {
                                         Field.SetCustomProperty(name, value);
                                     }
                                 }

                                 ConfigureSchemaXml();
                             });
            _fieldUpdating = false;
        }

        /// <summary>
        /// Builds one edited copy of the schema and writes it back once at the end, so attributes,
        /// choices, validation and property attributes land in a single SchemaXml assignment. The
        /// write is skipped while the field Id is still empty, and the staged tables are not
        /// cleared here.
        /// </summary>
        private void ConfigureSchemaXml()
        {
            var xmlField = GetXmlField();

            // Field attributes
            if (staticFieldAttributeList.ContainsKey(ContextId))
            {
                Dictionary<string, object> fieldAttributeList = staticFieldAttributeList[ContextId];
                foreach (KeyValuePair<string, object> kvFieldAttribute in fieldAttributeList)
                {
                    var name = kvFieldAttribute.Key;
                    object value = kvFieldAttribute.Value;
                    SetFieldAttributeValue(xmlField, name, value);
                }
            }

            // Field choices
            if (staticFieldChoices.ContainsKey(ContextId))
            {
                StringCollection choices = staticFieldChoices[ContextId];
                SetFieldChoicesValue(xmlField, choices);
            }

            // Field validation
            if (staticFieldValidations.ContainsKey(ContextId))
            {
                var kv = staticFieldValidations[ContextId];
                SetFieldValidationValue(xmlField, kv.Key, kv.Value);
            }

            // Property attributes are added only for a field inside a list; a field with no parent
            // list has its None and OnDemand attributes stripped instead.
            if (Field.ParentList != null)
            {
                CopyFieldPropertiesToAttributes(Field, xmlField);
            }
            else
            {
                RemoveFieldPropertyAttributes(Field, xmlField);
            }

            UpdateXMLSchema(xmlField);
        }

        /// <summary>
        /// Re-reads the field from a freshly opened SPWeb. If that copy is an ICommonColumn, its
        /// helper's registered properties and values are used to write attributes into this field's
        /// schema. The extra web is disposed by the using block, and SchemaXml is written only when
        /// that helper reports a change.
        /// </summary>
        private static void CopyFieldPropertiesToAttributes(SPField fieldHost)
        {
            SPList fieldHostParentList = fieldHost.ParentList;
            if (fieldHostParentList != null)
            {
                XmlNode xmlFieldHost = GetXmlField(fieldHost);

                bool updated = false;
                SPWeb web = fieldHostParentList.ParentWeb;
                using (SPWeb ew = web.Site.OpenWeb(web.ID))
                {
                    SPList elst = ew.Lists[fieldHostParentList.ID];
                    SPField efld = elst.Fields[fieldHost.Id];
                    // When the re-read field is not an ICommonColumn, updated stays false and
                    // SchemaXml is not written.
                    if (efld is ICommonColumn)
                        updated = ((ICommonColumn)efld).Helper.
                            CopyFieldPropertiesToAttributes(fieldHost, xmlFieldHost);
                }

                if (updated)
                {
                    UpdateXMLSchema(fieldHost, xmlFieldHost);
                }
            }
        }

        //Копирует поля с CustumProperties из класса в  _fieldCustomPropertyNames
        //в атрибуты xml с именем  = Name поля  
        private bool  CopyFieldPropertiesToAttributes(SPField field, XmlNode xmlField)
        {
            bool updated = false;
            var isInList = field.ParentList != null;

            // Always is copied whether or not the field is in a list, OnDemand needs a parent
            // list, and None is never copied. A null value falls back to DefaultValue, and if that
            // is null too the attribute is removed. For example, an OnDemand property X with value
            // 5 on a list field yields X="5".
            foreach (FieldProperty @fieldProperty in _fieldCustomPropertyNames)
            {
                //Если прописано алвсе копируем или ондимнад заводим признак совпадащий со стророй _fieldCustomPropertyNames
                if (@fieldProperty.DuplicationType == EAttributeDuplicationType.Always ||
                    (isInList && @fieldProperty.DuplicationType == EAttributeDuplicationType.OnDemand))
                {
                    var name = @fieldProperty.Name;
                    object value = GetPropertyValue(name);
                    if (value == null)
                    {
                        value = @fieldProperty.DefaultValue;
                    }
                    SetFieldAttributeValue(xmlField, name, value);
                }
                // This is set for every registered property, copied or not, so the result is true
                // whenever at least one property is registered and false only for an empty list.
                updated = true;
            }

            return updated;
        }

        /// <summary>
        /// An initialized field gives the value from its current SchemaXml. Otherwise the value
        /// comes from this context's staged attributes, formatted by ToFieldAttributeValue, so a
        /// staged true reads back as "TRUE" and a staged null gives "".
        /// </summary>
        public string GetFieldAttributeValue(string attrName)
        {
            string attrValue = "";
            if (GetIsFieldInitialized())
            {
                return GetFieldAttributeValue(Field, attrName);
            }
            // An attribute that was never set gives an empty string, even when other attributes
            // are pending.
            if (staticFieldAttributeList.ContainsKey(ContextId) && staticFieldAttributeList[ContextId].ContainsKey(attrName))
            {
                object pendingValue = staticFieldAttributeList[ContextId][attrName];
                if (pendingValue != null)
                {
                    attrValue = ToFieldAttributeValue(pendingValue);
                }
            }
            return attrValue;
        }

        /// <summary>
        /// Parses SchemaXml on each call; a missing attribute gives an empty string, never null.
        /// </summary>
        public static string GetFieldAttributeValue(SPField field, string attrName)
        {
            return GetFieldAttributeValue(GetXmlField(field), attrName);
        }

        private static string GetFieldAttributeValue(XmlNode xmlField, string attrName)
        {
            string attrValue = "";
            XmlAttribute attr = xmlField.Attributes[attrName];
            if (attr != null)
            {
                attrValue = attr.Value;
            }
            return attrValue;
        }

        /// <param name="dlg">значение св-ва которое получается из GetPropertyValue в дилегате</param>
        public delegate string GetFieldValueAsTextDelegate();
        /// <summary>
        /// On the save-as-template page the raw value's ToString is returned, a null value stays
        /// null, and the delegate is not called. On any other request the delegate alone supplies
        /// the text and value is ignored.
        /// </summary>
        public static string GetFieldValueAsText(GetFieldValueAsTextDelegate dlg, object value)
        {
            
            string sValue = null;
            if (InSavedToTemplateState)
            {
                if (value != null)
                {
                    sValue = value.ToString();
                }
                return sValue;
            }
            return dlg();
        }

        /// <summary>
        /// Expects the stored value to be a string or null, as SetIntegerPropertyValue stores it;
        /// parsing and the fallback to defValue are left to ConvertUtility.
        /// </summary>
        public int GetIntegerPropertyValue(string propertyName, int defValue)
        {
            string strValue = (string)GetPropertyValue(propertyName);
            return ConvertUtility.ConvertStringToInteger(strValue, defValue);
        }

        public bool GetIsFieldInitialized()
        {
            return GetIsFieldInitialized(_field);
        }

        /// <summary>
        /// A field counts as initialized when its Id is not Guid.Empty; an exception while reading
        /// Id is swallowed and counts as not initialized.
        /// </summary>
        private static bool GetIsFieldInitialized(SPField field)
        {
            bool initialized = false;
            try
            {
                var wrapperId = field.Id;
                initialized = !Guid.Empty.Equals(wrapperId);
            }
            catch
            {
            }
            return initialized;
        }

        //Получим с помощью SPField значение CutomProperty для указанного свойства
        public object GetPropertyValue(string propertyName)
        {
            object pValue = null;
            var propertyList = staticPropertyList.ContainsKey(ContextId) ? staticPropertyList[ContextId] : Properties;
            if (propertyList != null && propertyList.ContainsKey(propertyName))
            {
                pValue = propertyList[propertyName];
            }
            return pValue;
        }

        /// <summary>
        /// A stored null and an absent name both give defaultValue.
        /// </summary>
        public object GetPropertyValue(string propertyName, object defaultValue)
        {
            object pValue = GetPropertyValue(propertyName);
            if (pValue == null)
            {
                pValue = defaultValue;
            }
            return pValue;
        }

        private XmlNode GetXmlField()
        {
            return GetXmlField(_field);
        }

        /// <summary>
        /// Each call parses SchemaXml into a new XmlDocument and returns its first child node,
        /// which callers treat as the field element. Edits to it stay detached until
        /// UpdateXMLSchema writes the document back.
        /// </summary>
        private static XmlNode GetXmlField(SPField field)
        {
            var xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(field.SchemaXml);
            return xmlDoc.FirstChild;
        }

        /// <summary>
        /// Overwrites Properties with each registered property's custom-property value.
        /// cPropertyValue starts as null, so a read that does not complete stores null for that
        /// name. Names registered after this call are not loaded.
        /// </summary>
        public void Init()
        {
            foreach (FieldProperty @fieldProperty in _fieldCustomPropertyNames)
            {
                var name = @fieldProperty.Name;

                object cPropertyValue = null;
                TryCatch.RunWithoutException(() => { cPropertyValue = _field.GetCustomProperty(name); });
                Properties[name] = cPropertyValue;
            }
        }

        /// <summary>
        /// For a field in a list, this applies property attributes again through the static copy
        /// path. _fieldUpdating is raised during the copy, so a nested OnUpdated on this helper is
        /// ignored. A field with no parent list is left unchanged.
        /// </summary>
        public void OnUpdated()
        {
            if (!_fieldUpdating)
            {
                if (Field.ParentList != null)   //если поле добавлено внутри списка
                {
                    bool wasUpdating = _fieldUpdating;
                    _fieldUpdating = true;
                    CopyFieldPropertiesToAttributes(Field);
                    if (!wasUpdating)
                    {
                        _fieldUpdating = false;
                    }
                }
            }
        }

        [Obsolete("Use RegisterFieldProperty() instead.")]
        public void RegisterFieldCustomProperty(string propertyName)
        {
            RegisterFieldCustomProperty(propertyName, null);
        }

        /// <summary>
        /// The obsolete registration always uses Always, so the property is written into an
        /// attribute whenever a list field's property attributes are copied.
        /// </summary>
        [Obsolete("Use RegisterFieldProperty() instead.")]
        public void RegisterFieldCustomProperty(string propertyName, object defaultValue)
        {
            var fieldProperty = new FieldProperty(propertyName, defaultValue, EAttributeDuplicationType.Always);
            _fieldCustomPropertyNames.Add(fieldProperty);
        }

        public void RegisterFieldProperty(string propertyName, bool addToAttribute)
        {
            RegisterFieldProperty(propertyName, addToAttribute, null);
        }

        /// <summary>
        /// addToAttribute true registers OnDemand, which mirrors the property into an attribute
        /// only for fields in a list; false registers None. Registering the same name twice adds
        /// two entries, and both are processed.
        /// </summary>
        public void RegisterFieldProperty(string propertyName, bool addToAttribute, object defaultValue)
        {
            EAttributeDuplicationType duplicationType = addToAttribute ? EAttributeDuplicationType.OnDemand : EAttributeDuplicationType.None;
            var fieldProperty = new FieldProperty(propertyName, defaultValue, duplicationType);
            _fieldCustomPropertyNames.Add(fieldProperty);
        }

        /// <summary>
        /// Removes the attributes of None and OnDemand properties and keeps Always attributes. Like
        /// the copy, it reports true whenever at least one property is registered.
        /// </summary>
        private bool RemoveFieldPropertyAttributes(SPField field, XmlNode xmlField)
        {
            bool updated = false;
            foreach (FieldProperty @fieldProperty in _fieldCustomPropertyNames)
            {
                if (@fieldProperty.DuplicationType == EAttributeDuplicationType.None ||
                    @fieldProperty.DuplicationType == EAttributeDuplicationType.OnDemand)
                {
                    var name = @fieldProperty.Name;
                    SetFieldAttributeValue(xmlField, name, null);
                }
                updated = true;
            }

            return updated;
        }

        /// <summary>
        /// For an initialized field the attribute is written to SchemaXml immediately. Otherwise it
        /// is staged for this context and applied later by ConfigureSchemaXml. A null value removes
        /// the attribute on both paths.
        /// </summary>
        public void SetFieldAttributeValue(string attrName, object attrValue)
        {
            if (GetIsFieldInitialized())
            {
                XmlNode xmlField = GetXmlField();
                SetFieldAttributeValue(xmlField, attrName, attrValue);
                UpdateXMLSchema(xmlField);
            }
            else
            {
                if (!staticFieldAttributeList.ContainsKey(ContextId))
                {
                    staticFieldAttributeList.Add(ContextId, new Dictionary<string, object>());
                }
                staticFieldAttributeList[ContextId][attrName] = attrValue;
            }
        }

        public static void SetFieldAttributeValue(SPField field, string attrName, object attrValue)
        {
            XmlNode xmlField = GetXmlField(field);
            SetFieldAttributeValue(xmlField, attrName, attrValue);
            UpdateXMLSchema(field, xmlField);
        }

        /// <summary>
        /// Null removes an existing attribute and is ignored when the attribute is absent. Any
        /// other value is formatted by ToFieldAttributeValue and creates or overwrites the
        /// attribute.
        /// </summary>
        private static void SetFieldAttributeValue(XmlNode xmlField, string attrName, object attrValue)
        {
            XmlAttribute attr = xmlField.Attributes[attrName];
            if (attr == null)
            {
                if (attrValue != null)
                {
                    XmlAttribute newAttr = xmlField.OwnerDocument.CreateAttribute(attrName);
                    newAttr.Value = ToFieldAttributeValue(attrValue);
                    xmlField.Attributes.Append(newAttr);
                }
                return;
            }
            if (attrValue != null)
            {
                attr.Value = ToFieldAttributeValue(attrValue);
            }
            else
            {
                xmlField.Attributes.Remove(attr);
            }
        }

        /// <summary>
        /// For an uninitialized field the collection reference itself is staged, so changes the
        /// caller makes to it before BeforeUpdate show up in the schema.
        /// </summary>
        public void SetFieldChoicesValue(StringCollection choices)
        {
            if (GetIsFieldInitialized())
            {
                XmlNode xmlField = GetXmlField();
                SetFieldChoicesValue(xmlField, choices);
                UpdateXMLSchema(xmlField);
            }
            else if (!staticFieldChoices.ContainsKey(ContextId))
            {
                staticFieldChoices.Add(ContextId, choices);
            }
            else
            {
                staticFieldChoices[ContextId] = choices;
            }
        }

        /// <summary>
        /// The CHOICES element is emptied, attributes included, or created, and then one CHOICE
        /// child is added per string in collection order. An empty collection leaves an empty
        /// CHOICES element. For Red and Blue the result is a CHOICES element holding CHOICE Red
        /// then CHOICE Blue.
        /// </summary>
        private static void SetFieldChoicesValue(XmlNode xmlField, StringCollection choices)
        {
            XmlNode xmlChoices = xmlField.SelectSingleNode("CHOICES");
            if (xmlChoices != null)
            {
                xmlChoices.RemoveAll();
            }
            else
            {
                xmlChoices = xmlField.OwnerDocument.CreateElement("CHOICES");
                // ImportNode makes a copy; the appended copy is the element the CHOICE nodes go to.
                xmlChoices = xmlField.AppendChild(xmlField.OwnerDocument.ImportNode(xmlChoices, true));
            }
            foreach (string choice in choices)
            {
                var choiceXml = xmlField.OwnerDocument.CreateElement("CHOICE");
                XmlNode node = xmlField.OwnerDocument.ImportNode(choiceXml, true);
                xmlChoices.AppendChild(node);
                node.InnerText = choice;
            }
        }

        public void SetFieldValidationValue(string formula, string message)
        {
            if (GetIsFieldInitialized())
            {
                XmlNode xmlField = GetXmlField();
                SetFieldValidationValue(xmlField, formula, message);
                UpdateXMLSchema(xmlField);
            }
            else
            {
                var kv = new KeyValuePair<string, string>(formula, message);
                if (!staticFieldValidations.ContainsKey(ContextId))
                {
                    staticFieldValidations.Add(ContextId, kv);
                }
                else
                {
                    staticFieldValidations[ContextId] = kv;
                }
            }
        }

        /// <summary>
        /// The formula is trimmed and prefixed with '=' when it lacks one, so " [Qty]&gt;0 "
        /// becomes "=[Qty]&gt;0"; a null, empty or blank formula leaves the Validation text empty.
        /// The Validation element is emptied or created, and it gets a Message attribute only when
        /// the trimmed message is non-empty.
        /// </summary>
        private static void SetFieldValidationValue(XmlNode xmlField, string formula, string message)
        {
            if (String.IsNullOrEmpty(formula))
            {
                formula = "";
            }
            else
            {
                formula = formula.Trim();
            }
            if ((formula.Length > 0) && (formula[0] != '='))
            {
                formula = '=' + formula;
            }
            if (!String.IsNullOrEmpty(message))
            {
                message = message.Trim();
            }

            var xmlValidation = xmlField.SelectSingleNode("Validation");
            if (xmlValidation != null)
            {
                xmlValidation.RemoveAll();
            }
            else
            {
                xmlValidation = xmlField.OwnerDocument.CreateElement("Validation");
                xmlField.AppendChild(xmlValidation);
            }

            SetFieldAttributeValue(xmlValidation, "Message", String.IsNullOrEmpty(message) ? null : message);
            xmlValidation.InnerText = formula;
        }

        /// <summary>
        /// Stores the integer as text through ConvertUtility, matching what GetIntegerPropertyValue
        /// reads back; newField chooses staging over Properties.
        /// </summary>
        public void SetIntegerPropertyValue(string propertyName, int value, bool newField)
        {
            SetPropertyValue(propertyName, ConvertUtility.ConvertIntegerToString(value), newField);
        }

        /// <summary>
        /// Stages the value when this context already has staged properties, and otherwise writes
        /// it to Properties.
        /// </summary>
        public void SetPropertyValue(string propertyName, object propertyValue)
        {
            bool newField = staticPropertyList.ContainsKey(ContextId);
            SetPropertyValue(propertyName, propertyValue, newField);
        }

        /// <summary>
        /// newField true stages the value under ContextId and creates the entry on first use; false
        /// writes to Properties. Once an entry exists, GetPropertyValue stops reading Properties
        /// for this context.
        /// </summary>
        public void SetPropertyValue(string propertyName, object propertyValue, bool newField)
        {
            if (newField)
            {
                if (!staticPropertyList.ContainsKey(ContextId))
                {
                    staticPropertyList.Add(ContextId, new Dictionary<string, object>());
                }
                staticPropertyList[ContextId][propertyName] = propertyValue;
            }
            else
            {
                Properties[propertyName] = propertyValue;
            }
        }

        /// <summary>
        /// null becomes "", a boolean becomes "TRUE" or "FALSE", and an enum becomes its numeric
        /// value, so a member with value 2 gives "2". Anything else uses its own ToString.
        /// </summary>
        private static string ToFieldAttributeValue(object value)
        {
            if (value == null)
            {
                return "";
            }
            if (value is Boolean)
            {
                return ((bool)value).ToString(CultureInfo.InvariantCulture).ToUpperInvariant();
            }
            if (value is Enum)
            {
                return ((int)value).ToString(CultureInfo.InvariantCulture);
            }
            return value.ToString();
        }

        private bool UpdateXMLSchema(XmlNode xmlField)
        {
            return UpdateXMLSchema(_field, xmlField);
        }

        /// <summary>
        /// Writes the whole owning document back to SchemaXml, and only for a field with a
        /// non-empty Id; the return value reports whether the write happened.
        /// </summary>
        private static bool UpdateXMLSchema(SPField field, XmlNode xmlField)
        {
            bool updated = false;
            if (GetIsFieldInitialized(field))
            {
                field.SchemaXml = xmlField.OwnerDocument.OuterXml;
                updated = true;
            }
            return updated;
        }

        /// <summary>
        /// The hash code of SPContext.Current, or 0 when there is none, so all calls made outside
        /// an SPContext share the key 0.
        /// </summary>
        public int ContextId
        {
            get
            {
                SPContext current = SPContext.Current;
                if (current != null)
                {
                    return current.GetHashCode();
                }
                return 0;
            }
        }

        public SPField Field
        {
            get
            {
                return _field;
            }
        }

        /// <summary>
        /// True when the request path, lower-cased, contains "/_layouts/savetmpl.aspx"; false when
        /// there is no HttpContext or request.
        /// </summary>
        public static bool InSavedToTemplateState
        {
            get
            {
                return ((HttpContext.Current != null) && (HttpContext.Current.Request != null)) 
                    && HttpContext.Current.Request.Url.AbsolutePath.ToLower().Contains("/_layouts/savetmpl.aspx");
            }
        }

        public Dictionary<string, object> Properties
        {
            get
            {
                if (_properties == null)
                {
                    _properties = new Dictionary<string, object>();
                }
                return _properties;
            }
        }
    }
}
