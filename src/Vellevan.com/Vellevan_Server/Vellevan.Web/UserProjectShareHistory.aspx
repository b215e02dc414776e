<%@ Page Language="C#" AutoEventWireup="true" Inherits="UserProjectShareHistory" %>
<html>
<body>
    <form id="form1" runat="server">
    </form>
</body>
</html>
