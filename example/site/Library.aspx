<%@ Page Language="C#" Inherits="Jaldevex.Example.LibraryPage" %>
<!DOCTYPE html>
<html>
<head runat="server"><title>Library example</title></head>
<body>
    <form id="aspnetForm" runat="server">
        <p><a href="/">Home</a></p>
        <h2>Send e-mail</h2>
        <p>To <asp:TextBox ID="MailTo" runat="server" /> Cc <asp:TextBox ID="MailCc" runat="server" /> From <asp:TextBox ID="MailFrom" runat="server" /></p>
        <p>Subject <asp:TextBox ID="MailSubject" runat="server" /> <asp:CheckBox ID="ViaSPUtility" runat="server" Text="through SPUtility.SendEmail" /></p>
        <p><asp:TextBox ID="MailBody" runat="server" TextMode="MultiLine" Rows="4" Columns="60" Text="&lt;div class=&quot;ms-vb&quot;&gt;Hello&lt;/div&gt;" /></p>
        <p><asp:Button ID="Send" runat="server" Text="Send" OnClick="OnSend" /> <asp:Literal ID="MailResult" runat="server" /></p>
        <h2>User check</h2>
        <p>Login <asp:TextBox ID="Login" runat="server" /> Accounts and groups <asp:TextBox ID="Accounts" runat="server" />
            <asp:Button ID="Check" runat="server" Text="Check" OnClick="OnCheck" /> <asp:Literal ID="UserResult" runat="server" /></p>
        <h2>Web settings</h2>
        <p>Greeting <asp:TextBox ID="Greeting" runat="server" /> Page size <asp:TextBox ID="PageSize" runat="server" />
            <asp:Button ID="SaveSettings" runat="server" Text="Save settings" OnClick="OnSaveSettings" /> <asp:Literal ID="SettingsResult" runat="server" /></p>
        <h2>GetListAndView</h2>
        <p>List <asp:TextBox ID="ListName" runat="server" Text="Orders" />
            <asp:Button ID="GetListAndView" runat="server" Text="Run" OnClick="OnGetListAndView" /></p>
        <pre><asp:Literal ID="ListAndViewResult" runat="server" /></pre>
    </form>
</body>
</html>
