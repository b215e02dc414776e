<%@ Page Language="C#" AutoEventWireup="true" Inherits="UserProjectShare" %>
<html>
<body>
    <form id="form1" runat="server">
    </form>
</body>
</html>
