/*
 * Contract letting cascaded lookup controls name their parent column, reload data and refresh
 * related controls.
 */
namespace Jaldevex.CascadedLookup
{
    interface ICascadedLookup
    {
        string ParentLookupFieldName { get; }

        void EnsureUpdateDataSource(bool force);

        void RefreshChildCascadedLookups(bool includeSibling);

        void RefreshParentCascadedLookup(bool handler);

    }
}
