<%@ Page Language="C#" Inherits="Jaldevex.Example.ListFormPage" %>
<!DOCTYPE html>
<html>
<head runat="server"><title>Item</title><script src="/_layouts/core.js"></script></head>
<body>
    <form id="aspnetForm" runat="server">
        <asp:ScriptManager ID="ScriptManager" runat="server" />
        <p><a href="/">Home</a></p>
        <h1><asp:Literal ID="Heading" runat="server" /></h1>
        <asp:PlaceHolder ID="Fields" runat="server" />
        <asp:Button ID="Save" runat="server" Text="Save" />
        <% if (Request.QueryString["IsDlg"] == "1") { %><input type="button" value="Cancel" onclick="window.frameElement.cancelPopUp()" /><% } %>
        <asp:HyperLink ID="Edit" runat="server" Text="Edit item" />
        <asp:Button ID="Delete" runat="server" Text="Delete item" OnClientClick="return confirm('Delete this item?');" />
        <p><asp:Label ID="Error" runat="server" CssClass="ms-error" /></p>
    </form>
</body>
</html>
