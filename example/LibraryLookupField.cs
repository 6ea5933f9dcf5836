using Jaldevex.Common;
using Microsoft.SharePoint;

namespace Jaldevex.Example
{
    /// <summary>
    /// The library's own lookup column, as a caller of Jaldevex.Common declares it: a field type on
    /// CommonLookupField with only what its abstract members require (fldtypes_Jaldevex.Example.xml).
    /// </summary>
    public class LibraryLookupField : CommonLookupField
    {
        public LibraryLookupField(SPFieldCollection fields, string fieldName) : base(fields, fieldName)
        {
        }

        public LibraryLookupField(SPFieldCollection fields, string typeName, string displayName) : base(fields, typeName, displayName)
        {
        }

        protected override string LookupFieldTypeName
        {
            get { return "Jaldevex.Example.LibraryLookup"; }
        }

        protected override string LookupMultiFieldTypeName
        {
            get { return "Jaldevex.Example.LibraryLookupMulti"; }
        }

        /// <summary>The Deliveries list: a column of this type with each of the library's controls.</summary>
        internal static void AddDeliveries(SPWeb web)
        {
            SPList deliveries = web.Lists[web.Lists.Add("Deliveries", "", SPListTemplateType.GenericList)];
            Add(deliveries, "Country", web.Lists["Countries"], false, false);
            Add(deliveries, "Cities", web.Lists["Cities"], true, false);
            Add(deliveries, "Depot", web.Lists["Cities"], false, true);
        }

        private static void Add(SPList list, string title, SPList lookupList, bool multiple, bool pickerDialog)
        {
            LibraryLookupField field = (LibraryLookupField)list.Fields.CreateNewField("Jaldevex.Example.LibraryLookup", title);
            field.LookupWebId = list.ParentWeb.ID;
            field.LookupList = lookupList.ID.ToString("B");
            field.LookupField = "Title";
            field.AllowMultipleValues = multiple;
            field.UsePickerDialog = pickerDialog;
            list.Fields.Add(field);
        }
    }
}
