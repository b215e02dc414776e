<%@ Page Language="C#" AutoEventWireup="true" Inherits="LandaLin.Core.Web.RecoverCrashedUserProject" %>
<html>
<body>
    <form id="form1" runat="server">
    </form>
</body>
</html>
