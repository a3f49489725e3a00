<%@ Page Language="C#" AutoEventWireup="true" Inherits="Obnevio.WebAccessMobile.Configuration2" %>
<!DOCTYPE html>
<html>
<head><title>Configuration</title></head>
<body>
    <asp:Literal ID="Literal1" runat="server" />
    <div id="DivIOSWarn" runat="server"></div>
    <div id="Div1" runat="server"></div>
    <table>
        <tr id="Div_OCRLanguages" runat="server"><td></td></tr>
        <tr id="Div_HelpSelf" runat="server"><td></td></tr>
    </table>
    <asp:Literal ID="Serial" runat="server" />
</body>
</html>
