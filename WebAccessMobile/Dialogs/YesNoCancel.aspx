<%@ Page Language="C#" AutoEventWireup="true" Inherits="Obnevio.WebAccessMobile.Dialogs.YesNoCancel" %>
<!DOCTYPE html>
<html>
<head runat="server"><title id="Title" runat="server"></title></head>
<body>
    <%= WAWindowScript %>
    <form id="form1" runat="server">
        <div id="DESCRIPTION" runat="server"></div>
        <asp:CheckBox ID="cbDoNotDisplayAgain" runat="server" />
    </form>
    <script>
        function Answer(value) {
            if (document.getElementById('cbDoNotDisplayAgain').checked) {
                var request = new XMLHttpRequest();
                request.open('POST', '<%= ResolveUrl("~/UserSettingsService.asmx/YesNoCancelDialog_Callback") %>', false);
                request.setRequestHeader('Content-Type', 'application/json');
                request.send(JSON.stringify({ repoName: '<%= Repository %>', confirmType: '<%= ConfirmType %>', userAttributeKey: '<%= SupportedUserAttributeKey %>' }));
            }
            <%= DialogID %>.set_result({ value: value });
            <%= DialogID %>.Close();
        }
        function YesClick() { Answer('yes'); }
        function NoClick() { Answer('no'); }
    </script>
    <%= InitializeScript %>
</body>
</html>
