<%@ Page Language="C#" AutoEventWireup="true" Inherits="Obnevio.WebAccessMobile.Dialogs.About" %>
<!DOCTYPE html>
<html>
<head><title></title></head>
<body style="text-align:<%= hDirection %>">
    <%= WAWindowScript %>
    <div><%= RegisteredOrganization %></div>
    <div><%= Version %></div>
    <div><%= RAVersion %></div>
    <%= InitializeScript %>
</body>
</html>
