<%@ Page Language="C#" Inherits="Jaldevex.Example.ListFormPage" %>
<!DOCTYPE html>
<html>
<head runat="server"><title>Item</title><script type="text/javascript" src="/_layouts/sp.ui.dialog.js"></script></head>
<body>
    <form id="aspnetForm" runat="server">
        <asp:ScriptManager ID="ScriptManager" runat="server" />
        <p><a href="/">Home</a></p>
        <h1><asp:Literal ID="Heading" runat="server" /></h1>
        <asp:PlaceHolder ID="Fields" runat="server" />
        <asp:Button ID="Save" runat="server" Text="Save" />
        <% if (Request.QueryString["IsDlg"] == "1") { %><input type="button" value="Cancel" onclick="window.frameElement.cancelPopUp()" /><% } %>
        <asp:HyperLink ID="Edit" runat="server" Text="Edit item" />
    </form>
</body>
</html>
