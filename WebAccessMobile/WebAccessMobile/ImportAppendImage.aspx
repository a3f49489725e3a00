<%@ Page Language="C#" AutoEventWireup="true" Inherits="Obnevio.WebAccessMobile.WebAccessMobile.ImportAppendImage" %>
<asp:Literal ID="myLiteralControl" runat="server" />
