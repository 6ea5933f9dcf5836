/*
 * Contract for controls that take newly added lookup items through a postback target.
 */
using Microsoft.SharePoint;

namespace Jaldevex.CascadedLookup
{
    interface ICascadedLookupItemsAdding
    {
        string EventTarget { get; }

        void OnItemAdded(SPListItem item);

    }
}
