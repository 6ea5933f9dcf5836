<%@ Control Language="C#" Inherits="Jaldevex.CascadedLookup.CONTROLTEMPLATES.Jaldevex.CascadedLookup.CascadedLookupFieldEditor, Jaldevex.CascadedLookup" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<%@ Register TagPrefix="wssuc" TagName="InputFormSection" Src="~/_controltemplates/inputformsection.ascx" %>
<%@ Register TagPrefix="wssuc" TagName="InputFormControl" Src="~/_controltemplates/inputformcontrol.ascx" %>
<script type="text/javascript">
function UpdateButtonTextEnabling(tableId, show) {
    document.getElementById(tableId).style.display = show ? "" : "none";
}
function CascadedLookup_OnChangeParent(parent, filterId) {
    var filter = document.getElementById(filterId);
    if (parent.value == "") filter.selectedIndex = 0;
    filter.disabled = parent.value == "";
}
</script>
<asp:Literal ID="LicenseStatus" runat="server" />
<input type="hidden" id="lblLicenseCheck" runat="server" />
<wssuc:InputFormSection ID="ifsLookupColumnSettings" runat="server">
    <Template_InputFormControls>
        <wssuc:InputFormControl ID="ifcGetInformationInThisSite" runat="server">
            <Template_Control>
                <asp:DropDownList ID="DropDownWeb" runat="server" AutoPostBack="true" OnSelectedIndexChanged="SelectedTargetWebChanged" />
                <asp:Label ID="LabelWeb" runat="server" Visible="false" />
            </Template_Control>
        </wssuc:InputFormControl>
        <wssuc:InputFormControl ID="ifcGetInformationInThisList" runat="server">
            <Template_Control>
                <asp:DropDownList ID="DropDownList" runat="server" AutoPostBack="true" OnSelectedIndexChanged="SelectedTargetListChanged" />
                <asp:Label ID="LabelList" runat="server" Visible="false" />
            </Template_Control>
        </wssuc:InputFormControl>
        <wssuc:InputFormControl ID="ifcDispayColumn" runat="server">
            <Template_Control>
                <asp:DropDownList ID="DropDownField" runat="server" />
            </Template_Control>
        </wssuc:InputFormControl>
        <wssuc:InputFormControl ID="ifcParentColumn" runat="server">
            <Template_Control>
                <asp:DropDownList ID="DropDownParentLookupColumn" runat="server" />
                <asp:Label ID="LabelParentColumn" runat="server" Visible="false" />
            </Template_Control>
        </wssuc:InputFormControl>
        <wssuc:InputFormControl ID="ifcFilterColumn" runat="server">
            <Template_Control>
                <asp:DropDownList ID="DropDownCascadedFilterColumn" runat="server" />
            </Template_Control>
        </wssuc:InputFormControl>
        <div><asp:CheckBox ID="CheckAllowMultiValue" runat="server" Text="Allow multiple values" /></div>
        <span id="SpanDocLibWarning" runat="server"><SharePoint:EncodedLiteral ID="EncodedLiteral3" runat="server" Text="Columns that allow multiple values are not shown in the Office client." /></span>
        <div><asp:CheckBox ID="cbxUnlimitedLengthInDocLib" runat="server" Text="Allow unlimited length in document libraries" /></div>
        <span id="SpanLengthWarning" runat="server"><SharePoint:EncodedLiteral ID="EncodedLiteral4" runat="server" Text="Columns of unlimited length are not shown in the Office client." /></span>
        <table>
            <tr><td><asp:CheckBox ID="CheckUseFilterByView" runat="server" AutoPostBack="true" /></td></tr>
            <tr><td id="CellListViewFilter" runat="server"><asp:DropDownList ID="DropDownView" runat="server" /></td></tr>
        </table>
        <wssuc:InputFormControl ID="FormFilterBySubFolder" runat="server">
            <Template_Control>
                <table>
                    <tr><td><asp:CheckBox ID="CheckUseFilterByFolders" runat="server" AutoPostBack="true" /></td></tr>
                    <tr><td id="CellSubFoldersFilter" runat="server"><asp:DropDownList ID="DropDownFolders" runat="server" /></td></tr>
                </table>
            </Template_Control>
        </wssuc:InputFormControl>
        <wssuc:InputFormControl ID="FormDocumentItemTypes" runat="server">
            <Template_Control>
                <asp:Literal ID="LiteralItemsType" runat="server" />
                <asp:RadioButtonList ID="DocumentRadioItemTypes" runat="server" />
            </Template_Control>
        </wssuc:InputFormControl>
        <div><asp:Literal ID="LiteralItemAdding" runat="server" /></div>
        <table id="Table1" runat="server">
            <tr><td><asp:RadioButton ID="RadioNoAdding" runat="server" GroupName="ItemAdding" /></td></tr>
            <tr><td><asp:RadioButton ID="RadioCustomAdding" runat="server" GroupName="ItemAdding" /></td></tr>
        </table>
        <table id="TableAddNewLink" runat="server">
            <tr><td><asp:Literal ID="LiteralAddNewLinkText" runat="server" /></td><td><asp:TextBox ID="TextAddNewLinkText" runat="server" /></td></tr>
        </table>
        <div><asp:Literal ID="LiteralItemEditing" runat="server" /></div>
        <asp:RadioButtonList ID="listItemsEditing" runat="server" />
        <wssuc:InputFormControl ID="ifcDefaultValue" runat="server">
            <Template_Control>
                <asp:TextBox ID="TextDefaultValue" runat="server" />
            </Template_Control>
        </wssuc:InputFormControl>
        <wssuc:InputFormControl ID="ifcLabelDependentLookupFields" runat="server">
            <Template_Control>
                <asp:CheckBoxList ID="CbxlDependentLookupFields" runat="server" />
            </Template_Control>
        </wssuc:InputFormControl>
        <div id="PickerDialogArea" runat="server" visible="false">
            <asp:CheckBox ID="CheckUsePickerDialog" runat="server" />
            <asp:Label ID="lbShowInPickerDialog" runat="server" />
            <asp:Label ID="lbAvailableListColumns" runat="server" />
            <SharePoint:SPHtmlSelect ID="SelectCandidate" runat="server" />
            <button id="AddButton" runat="server" type="button"></button>
            <button id="RemoveButton" runat="server" type="button"></button>
            <SharePoint:SPHtmlSelect ID="SelectResult" runat="server" />
            <button id="ButtonUp" runat="server" type="button"></button>
            <button id="ButtonDown" runat="server" type="button"></button>
            <SharePoint:GroupedItemPicker ID="PickerShowFieldsPicker" runat="server" />
            <asp:Label ID="LabelRowLimit" runat="server" />
            <asp:TextBox ID="TextRowLimit" runat="server" />
        </div>
    </Template_InputFormControls>
</wssuc:InputFormSection>
<wssuc:InputFormSection ID="ifsCompatibilityMode" runat="server">
    <Template_InputFormControls>
        <asp:Literal ID="LiteralCompatibilityModeDescription" runat="server" />
        <wssuc:InputFormControl ID="FormDatabaseMode" runat="server">
            <Template_Control>
                <asp:RadioButtonList ID="listDatabaseMode" runat="server" />
            </Template_Control>
        </wssuc:InputFormControl>
    </Template_InputFormControls>
</wssuc:InputFormSection>
