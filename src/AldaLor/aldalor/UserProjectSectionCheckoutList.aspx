<%@ Page Language="C#" AutoEventWireup="true" Inherits="UserProjectSectionCheckoutList" %>
<html>
<body>
    <form id="form1" runat="server">
    </form>
</body>
</html>
