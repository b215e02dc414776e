<%@ Page Language="C#" AutoEventWireup="true" Inherits="UserProjectAcceptCollaborationRequest" %>
<html>
<body>
    <form id="form1" runat="server">
    </form>
</body>
</html>
