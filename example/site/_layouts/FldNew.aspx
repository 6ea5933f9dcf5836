<%@ Page Language="C#" Inherits="Jaldevex.Example.NewColumnPage" %>
<%@ Register TagPrefix="wssuc" TagName="InputFormSection" Src="~/_controltemplates/inputformsection.ascx" %>
<!DOCTYPE html>
<html>
<head runat="server"><title>Create column</title></head>
<body>
    <form id="aspnetForm" runat="server">
        <p><a href="/">Home</a></p>
        <h1>Create column</h1>
        <p>Column name: <asp:TextBox ID="FieldName" runat="server" /></p>
        <p>Type: <asp:DropDownList ID="FieldType" runat="server" AutoPostBack="true" /></p>
        <p><asp:CheckBox ID="Required" runat="server" Text="Require that this column contains information" /></p>
        <asp:PlaceHolder ID="Editor" runat="server" />
        <wssuc:InputFormSection ID="OptionalSettings" runat="server" Title="Additional column settings">
            <Template_InputFormControls>
                <asp:CheckBox ID="onetidIOAddToDefView" runat="server" Text="Add to default view" Checked="true" />
            </Template_InputFormControls>
        </wssuc:InputFormSection>
        <p><asp:Label ID="Error" runat="server" CssClass="ms-error" /></p>
        <asp:Button ID="OK" runat="server" Text="OK" />
    </form>
</body>
</html>
