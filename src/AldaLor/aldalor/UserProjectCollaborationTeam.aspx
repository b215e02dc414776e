<%@ Page Language="C#" AutoEventWireup="true" Inherits="UserProjectCollaborationTeam" %>
<html>
<body>
    <form id="form1" runat="server">
    </form>
</body>
</html>
