<%@ Page Language="C#" Inherits="Jaldevex.Example.ListViewPage" %>
<%@ Register TagPrefix="jx" Namespace="Jaldevex.Example" Assembly="Jaldevex.Example" %>
<!DOCTYPE html>
<html>
<head runat="server"><title>Items</title>
    <script src="/_layouts/core.js"></script>
    <jx:DelegateControl ControlId="AdditionalPageHead" runat="server" />
</head>
<body>
    <p><a href="/">Home</a></p>
    <h1><asp:Literal ID="Heading" runat="server" /></h1>
    <p><asp:HyperLink ID="NewItem" runat="server" Text="New item" /> <asp:HyperLink ID="Settings" runat="server" Text="List settings" /> <asp:HyperLink ID="Datasheet" runat="server" Text="Datasheet view" /></p>
    <asp:PlaceHolder ID="Items" runat="server" />
</body>
</html>
