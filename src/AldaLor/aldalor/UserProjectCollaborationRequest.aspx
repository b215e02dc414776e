<%@ Page Language="C#" AutoEventWireup="true" Inherits="UserProjectCollaborationRequest" %>
<html>
<body>
    <form id="form1" runat="server">
    </form>
</body>
</html>
