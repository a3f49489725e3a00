<%@ Page Language="C#" AutoEventWireup="true" Inherits="Obnevio.WebAccessMobile.Dialogs.YesNoCancel" %>
<!DOCTYPE html>
<html>
<head runat="server"><title id="Title" runat="server"></title></head>
<body>
    <form id="form1" runat="server">
        <div id="DESCRIPTION" runat="server"></div>
        <asp:CheckBox ID="cbDoNotDisplayAgain" runat="server" />
    </form>
</body>
</html>
