<%@ Page Language="C#" AutoEventWireup="true" Inherits="UserProjectCollaborationTeamEdit" %>
<html>
<body>
    <form id="form1" runat="server">
    </form>
</body>
</html>
