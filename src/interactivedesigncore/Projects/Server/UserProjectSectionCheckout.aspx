<%@ Page Language="C#" AutoEventWireup="true" Inherits="LandaLin.Core.Web.UserProjectSectionCheckout" %>
<html>
<body>
    <form id="form1" runat="server">
    </form>
</body>
</html>
