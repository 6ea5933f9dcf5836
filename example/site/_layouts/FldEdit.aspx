<%@ Page Language="C#" Inherits="Jaldevex.Example.EditColumnPage" %>
<%@ Register TagPrefix="wssuc" TagName="InputFormSection" Src="~/_controltemplates/inputformsection.ascx" %>
<!DOCTYPE html>
<html>
<head runat="server"><title>Change column</title></head>
<body>
    <form id="aspnetForm" runat="server">
        <p><a href="/">Home</a></p>
        <h1>Change column</h1>
        <p>Column name: <asp:TextBox ID="FieldName" runat="server" /></p>
        <p><asp:CheckBox ID="Required" runat="server" Text="Require that this column contains information" /></p>
        <asp:PlaceHolder ID="Editor" runat="server" />
        <p><asp:Label ID="Error" runat="server" CssClass="ms-error" /></p>
        <asp:Button ID="OK" runat="server" Text="OK" />
        <asp:Button ID="onetidDeleteItem" runat="server" Text="Delete" UseSubmitBehavior="false" OnClientClick="if (!confirm('This column will be removed and all the data in it will be lost.')) return false;" />
    </form>
</body>
</html>
