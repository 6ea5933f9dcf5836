<%@ Page Language="C#" Inherits="Jaldevex.Example.HomePage" %>
<!DOCTYPE html>
<html>
<head runat="server"><title>Jaldevex Cascaded Lookup example</title></head>
<body>
    <h1>Lists</h1>
    <ul><asp:PlaceHolder ID="Lists" runat="server" /></ul>
    <p><a href="Library.aspx">Library example: e-mail, user check, web settings, GetListAndView</a></p>
    <p><a href="Directory.aspx">Directory account</a></p>
    <p><a href="/PickDocuments.aspx">Pick documents</a></p>
</body>
</html>
