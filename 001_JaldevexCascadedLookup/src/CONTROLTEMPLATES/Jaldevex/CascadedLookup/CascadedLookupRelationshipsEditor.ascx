<%@ Control Language="C#" Inherits="Jaldevex.CascadedLookup.CONTROLTEMPLATES.Jaldevex.CascadedLookup.CascadedLookupRelationshipsEditor, Jaldevex.CascadedLookup" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<%@ Register TagPrefix="wssuc" TagName="InputFormSection" Src="~/_controltemplates/inputformsection.ascx" %>
<%@ Register TagPrefix="wssuc" TagName="InputFormControl" Src="~/_controltemplates/inputformcontrol.ascx" %>
<wssuc:InputFormSection ID="inputSectionLookupRelationships" runat="server" Title="Relationship">
    <Template_InputFormControls>
        <wssuc:InputFormControl ID="inputFormRelationships" runat="server">
            <Template_Control>
<% bool cascade, restrict, enforce, isRelationship; GetDeleteBehaviorInternal(out cascade, out restrict, out enforce, out isRelationship); %>
<% if (IsRelationshipCheckboxVisible) { %>
                <div><input type="checkbox" id="IsRelationship" name="IsRelationship" <%= isRelationship ? "checked=\"checked\"" : "" %> />
                <label for="IsRelationship"><SharePoint:EncodedLiteral ID="EncodedLiteral1" runat="server" Text="Allow this column to be a relationship" /></label></div>
<% } %>
<% if (IsRIPanelVisible) { %>
                <div><SharePoint:EncodedLiteral ID="EncodedLiteral2" runat="server" Text="Relationship behavior" /></div>
                <div><input type="checkbox" id="EnforceRI" name="EnforceRI" <%= enforce ? "checked=\"checked\"" : "" %> />
                <label for="EnforceRI"><SharePoint:EncodedLiteral ID="EncodedLiteral3" runat="server" Text="Enforce relationship behavior" /></label></div>
                <div><input type="radio" id="RestrictDelete" name="ChooseRelationshipDeleteBehavior" value="Restrict" <%= restrict ? "checked=\"checked\"" : "" %> />
                <label for="RestrictDelete"><SharePoint:EncodedLiteral ID="EncodedLiteral4" runat="server" Text="Restrict delete" /></label></div>
                <div><input type="radio" id="CascadeDelete" name="ChooseRelationshipDeleteBehavior" value="Cascade" <%= cascade ? "checked=\"checked\"" : "" %> />
                <label for="CascadeDelete"><SharePoint:EncodedLiteral ID="EncodedLiteral5" runat="server" Text="Cascade delete" /></label></div>
                <div class="ms-descriptiontext"><SharePoint:EncodedLiteral ID="EncodedLiteral6" runat="server" Text="Restrict delete prevents deleting a looked-up item; cascade delete deletes the items that look it up." /></div>
<% } %>
            </Template_Control>
        </wssuc:InputFormControl>
    </Template_InputFormControls>
</wssuc:InputFormSection>
