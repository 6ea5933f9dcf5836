/*
 * Supplies the database behaviour for CommonLookupField columns to the ColumnSiteAction base. The
 * nested implementation stores such a field as type Lookup, or LookupMulti when it allows multiple
 * values. It never marks the field hidden, and marks it read-only only when its DatabaseMode is
 * ReadOnly.
 */
using Microsoft.SharePoint;

namespace Jaldevex.Common
{
    /// <summary>
    /// 公共查找列站点操作
    /// </summary>
    public class CommonLookupSiteAction : ColumnSiteAction
    {

        /// <summary>
        /// The factory hook through which the base action gets the lookup-specific implementation.
        /// </summary>
        protected override ColumnDatabaseImpl CreateDataBaseImpl()
        {
            return new CommonLookupDatabaseImpl();
        }


        /// <summary>
        /// 公共查找列实际数据库操作
        /// </summary>
        public class CommonLookupDatabaseImpl : ColumnDatabaseImpl
        {

            protected override string GetFieldTypeInDatabase(SPField field)
            {
                // The cast throws InvalidCastException for any field that is not a
                // CommonLookupField.
                CommonLookupField lookupField = (CommonLookupField)field;

                if (!lookupField.AllowMultipleValues)
                {
                    return SPFieldType.Lookup.ToString();
                }
                else
                {
                    return "LookupMulti";
                }
            }

            protected override bool IsHiddenInDatabase(SPField field)
            {
                return false;
            }


            protected override bool IsReadOnlyInDatabase(SPField field)
            {
                return ((CommonLookupField)field).DatabaseMode == DatabaseMode.ReadOnly;
            }



            /// <summary>
            /// 判断本列是否本种定义的列
            /// </summary>             
            protected internal override bool IsTargetJaldevexColumn(SPField field)
            {
                // Matches subclasses of CommonLookupField too, because the test uses is.
                return field is CommonLookupField;

            }

        }

    }

}
