<%@ Page Language="C#" AutoEventWireup="true" Inherits="Server.UserProjectPublish" %>
<html>
<body>
    <form id="form1" runat="server">
    </form>
</body>
</html>
