<%@ Page Language="C#" Inherits="Jaldevex.Example.DirectoryPage" %>
<!DOCTYPE html>
<html>
<head runat="server"><title>Directory account</title></head>
<body>
    <p><a href="/">Home</a></p>
    <h1>Directory account</h1>
    <form runat="server">
        <p>Login <asp:TextBox ID="Login" runat="server" /> Attribute <asp:TextBox ID="Attribute" runat="server" Text="badPasswordTime" />
            <asp:Button ID="Find" runat="server" Text="Look up" /></p>
        <asp:Literal ID="Account" runat="server" />
        <p>New password <asp:TextBox ID="NewPassword" runat="server" TextMode="Password" />
            <asp:Button ID="SetPassword" runat="server" Text="Set password" /> <asp:Button ID="Unlock" runat="server" Text="Unlock" /></p>
        <p>Directory group <asp:TextBox ID="Group" runat="server" /> <asp:Button ID="CheckGroup" runat="server" Text="Check" />
            <asp:Literal ID="Included" runat="server" /></p>
    </form>
</body>
</html>
