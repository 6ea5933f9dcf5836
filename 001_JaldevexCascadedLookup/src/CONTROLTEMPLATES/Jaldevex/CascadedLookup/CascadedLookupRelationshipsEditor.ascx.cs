/*
 * Code-behind for a user control whose behaviour comes entirely from
 * CommonLookupRelationshipsEditor; the class only declares protected fields for the literals and
 * the nested relationships input control, which ASP.NET binds to the markup elements with matching
 * IDs.
 */
using System.Web.UI;
using System.Web.UI.WebControls;
using Jaldevex.Common;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;

namespace Jaldevex.CascadedLookup.CONTROLTEMPLATES.Jaldevex.CascadedLookup
{
    public class CascadedLookupRelationshipsEditor : CommonLookupRelationshipsEditor
    {
        protected EncodedLiteral EncodedLiteral1;
        protected EncodedLiteral EncodedLiteral2;
        protected UserControl inputFormRelationships;
        protected EncodedLiteral EncodedLiteral3;
        protected EncodedLiteral EncodedLiteral4;
        protected EncodedLiteral EncodedLiteral5;
        protected EncodedLiteral EncodedLiteral6;
    }
}
