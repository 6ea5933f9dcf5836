<%@ Page Language="C#" Inherits="Jaldevex.Example.HomePage" %>
<!DOCTYPE html>
<html>
<head runat="server"><title>Jaldevex Cascaded Lookup example</title></head>
<body>
    <h1>Lists</h1>
    <ul><asp:PlaceHolder ID="Lists" runat="server" /></ul>
    <p><a href="/PickDocuments.aspx">Pick documents</a></p>
</body>
</html>
