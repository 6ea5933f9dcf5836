<%@ Page Language="C#" MasterPageFile="~/_layouts/dialog.master" Inherits="Jaldevex.Example.DocumentPickerDialog" %>
<%@ Register TagPrefix="jx" Namespace="Jaldevex.Common" Assembly="Jaldevex.Common" %>
<asp:Content ContentPlaceHolderID="PlaceHolderDialogBodySection" runat="server">
    <%-- Mono's TreeView fills a node expanded by a client callback with plain TreeNodes: expand by post-back. --%>
    <jx:BrowseTreeView ID="Tree" runat="server" EnableClientScript="false" />
</asp:Content>
