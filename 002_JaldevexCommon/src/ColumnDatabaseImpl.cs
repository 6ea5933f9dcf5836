using System.Xml;
using Microsoft.SharePoint;

namespace Jaldevex.Common
{
    /// <summary>
    /// Abstract base class for a column definition type that is backed by a database schema Custom Data Adapter.
    /// </summary>
    public abstract class ColumnDatabaseImpl
    {
        /// <summary>
        /// Indicates if a field is a target for this column definition type.
        /// </summary>
        /// <returns>A boolean indicating if the given field should be processed by this class.</returns>
        protected internal abstract bool IsTargetJaldevexColumn(SPField field);

        /// <summary>
        /// Makes the changes to the schema xml in order to wire up the given SharePoint list column to the database schema column via a Custom Field Type.
        /// </summary>
        /// <param name="field">The field to configure.</param>
        /// <param name="nodeField">The schema node for the field within the list.</param>
        /// <returns>A boolean indicating if the schema node was modified.</returns>
        protected virtual bool ConfigureFieldSchemaXml(SPField field, XmlNode nodeField)
        {
            // Reports whether anything was written, so an exception swallowed inside the wrapper
            // leaves this false unless a change was made before the throw.
            var changed = false;

            // Any exception from the overridable hooks or the XML helpers is absorbed here, so one
            // bad field cannot stop the rest of the schema from being processed.
            TryCatch.RunWithoutException(() =>
            {
                if (IsHiddenInDatabase(field))
                {
                    var hiddenValue = XMLUtility.GetNodeAttribute(nodeField, "Hidden");

                    // Only writes when the attribute is missing or not already "true" in any
                    // casing, so a field that is already hidden is not reported as changed.
                    if (string.IsNullOrEmpty(hiddenValue) || !hiddenValue.Equals("true", System.StringComparison.InvariantCultureIgnoreCase))
                    {
                        XMLUtility.SetNodeAttribute(nodeField, "Hidden", "TRUE");
                        changed = true;
                    }
                }
                else
                {
                    // Replace a field's native data type with our Custom Field Type that triggers cell data via a Custom Data Adapter
                    var fieldType = GetFieldTypeInDatabase(field);

                    // The base hook returns an empty string, so a subclass that does not override
                    // it leaves the type and read-only attributes untouched and reports no change.
                    if (!string.IsNullOrEmpty(fieldType))
                    {
                        XMLUtility.SetNodeAttribute(nodeField, "Type", fieldType);
                        // ReadOnly is always written alongside Type, so a field moving to the
                        // database type is set explicitly to "TRUE" or "FALSE" rather than keeping
                        // its earlier value.
                        XMLUtility.SetNodeAttribute(nodeField, "ReadOnly", IsReadOnlyInDatabase(field) ? "TRUE" : "FALSE");
                        changed = true;
                    }
                }
            });

            return changed;
        }

        /// <summary>
        /// Configures the nodeField schema element to wire up the field to the backing database column
        /// </summary>
        /// <param name="field">The SharePoint field being configured</param>
        /// <param name="nodeField">The schema XML node</param>
        /// <returns>A <see cref="bool"/> indicating whether the nodeField XML node was updated</returns>
        public virtual bool ConfigureSchemaXml(SPField field, XmlNode nodeField)
        {
            var changed = false;

            // Fields this column type does not claim are left alone and reported as unchanged.
            if (IsTargetJaldevexColumn(field))
            {
                changed = ConfigureFieldSchemaXml(field, nodeField);
            }

            return changed;
        }

        /// <summary>
        /// Indicates the type of field storage expected by the database for this specific field
        /// </summary>
        /// <param name="field">The SharePoint field being wired up</param>
        /// <returns>A type name that is recognized by SharePoint's list field factory or our own custom field implementation that handles the internal mechanics of the column's CDA</returns>
        protected virtual string GetFieldTypeInDatabase(SPField field)
        {
            // An empty string means "no database type", which ConfigureFieldSchemaXml treats as
            // nothing to do.
            return string.Empty;
        }

        /// <summary>
        /// Indicates whether this field should be a hidden field
        /// </summary>
        /// <param name="field">The SharePoint field being wired up</param>
        protected virtual bool IsHiddenInDatabase(SPField field)
        {
            return false;
        }

        /// <summary>
        /// Indicates whether this field should be a read-only field
        /// </summary>
        /// <param name="field">The SharePoint field being wired up</param>
        protected virtual bool IsReadOnlyInDatabase(SPField field)
        {
            return false;
        }
    }
}
