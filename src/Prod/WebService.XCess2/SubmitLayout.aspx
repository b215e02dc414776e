<%@ Page Language="C#" AutoEventWireup="true" Inherits="SubmitLayout" %>
<html>
<body>
    <form id="form1" runat="server">
    </form>
</body>
</html>
