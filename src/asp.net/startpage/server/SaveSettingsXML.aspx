<%@ Page Language="C#" AutoEventWireup="true" Inherits="SaveSettingsXML" %>
<html>
<body>
    <form id="form1" runat="server">
    </form>
</body>
</html>
