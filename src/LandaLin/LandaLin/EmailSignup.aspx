<%@ Page Language="C#" AutoEventWireup="true" Inherits="LandaLin.Core.EmailSignup" %>
<html>
<body>
    <form id="form1" runat="server">
    </form>
</body>
</html>
