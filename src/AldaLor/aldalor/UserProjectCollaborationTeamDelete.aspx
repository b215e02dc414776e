<%@ Page Language="C#" AutoEventWireup="true" Inherits="UserProjectCollaborationTeamDelete" %>
<html>
<body>
    <form id="form1" runat="server">
    </form>
</body>
</html>
