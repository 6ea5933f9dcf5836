<%@ Page Language="C#" Inherits="Jaldevex.Example.ListSettingsPage" %>
<!DOCTYPE html>
<html>
<head runat="server"><title>List settings</title></head>
<body>
    <p><a href="/">Home</a></p>
    <h1><asp:Literal ID="Heading" runat="server" />: settings</h1>
    <h2>Columns</h2>
    <ul><asp:PlaceHolder ID="Columns" runat="server" /></ul>
    <p><asp:HyperLink ID="NewColumn" runat="server" Text="Create column" /></p>
</body>
</html>
