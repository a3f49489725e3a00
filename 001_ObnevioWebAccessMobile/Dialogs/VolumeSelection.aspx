<%@ Page Language="C#" AutoEventWireup="true" Inherits="Obnevio.WebAccessMobile.Dialogs.VolumeSelection" %>
<!DOCTYPE html>
<html>
<head id="Head1" runat="server"><title></title></head>
<body>
    <form id="form1" runat="server">
        <asp:Label ID="AuthErrorLabel" runat="server" />
        <asp:Panel ID="volumeSelection" runat="server" />
    </form>
</body>
</html>
