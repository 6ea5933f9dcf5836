<%@ Page Language="C#" Inherits="Jaldevex.Example.PickDocumentsPage" %>
<%@ Register TagPrefix="ex" Namespace="Jaldevex.Example" Assembly="Jaldevex.Example" %>
<!DOCTYPE html>
<html>
<head runat="server"><title>Pick documents</title></head>
<body>
    <form id="aspnetForm" runat="server">
        <asp:ScriptManager ID="ScriptManager" runat="server" />
        <p><a href="/">Home</a></p>
        <h1>Pick documents</h1>
        <p>A web, list, folder or file: <ex:DocumentPicker ID="Single" runat="server" DialogUrl="/_layouts/DocumentPickerDialog.aspx" AllowChoose="ALL" /></p>
        <p>Files of Documents: <ex:DocumentPicker ID="Multiple" runat="server" DialogUrl="/_layouts/DocumentPickerDialog.aspx" MultiSelect="true" /></p>
        <asp:Button ID="Submit" runat="server" Text="Submit" />
        <asp:PlaceHolder ID="Chosen" runat="server" />
    </form>
</body>
</html>
