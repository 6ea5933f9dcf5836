<%@ Page Language="C#" Inherits="Jaldevex.Example.ListViewPage" %>
<!DOCTYPE html>
<html>
<head runat="server"><title>Items</title></head>
<body>
    <p><a href="/">Home</a></p>
    <h1><asp:Literal ID="Heading" runat="server" /></h1>
    <p><asp:HyperLink ID="NewItem" runat="server" Text="New item" /> <asp:HyperLink ID="Settings" runat="server" Text="List settings" /></p>
    <asp:PlaceHolder ID="Items" runat="server" />
</body>
</html>
