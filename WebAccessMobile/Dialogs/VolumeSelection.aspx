<%@ Page Language="C#" AutoEventWireup="true" Inherits="Obnevio.WebAccessMobile.Dialogs.VolumeSelection" %>
<!DOCTYPE html>
<html>
<head id="Head1" runat="server"><title></title></head>
<body>
    <%= WAWindowScript %>
    <form id="form1" runat="server">
        <asp:Label ID="AuthErrorLabel" runat="server" />
        <asp:Panel ID="volumeSelection" runat="server" />
    </form>
    <script>
        function OKClick() {
            var selected = document.querySelector('input[name="<%= SelectionId %>"]:checked');
            <%= DialogID %>.set_result({ success: true, info: selected ? { id: selected.value, name: document.getElementById('<%= SelectionName %>_' + selected.value).value } : null });
            <%= DialogID %>.Close();
        }
        function CancelClick() { <%= DialogID %>.Close(); }
    </script>
    <%= InitializeScript %>
</body>
</html>
