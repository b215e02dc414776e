<%@ Page Language="C#" AutoEventWireup="true" Inherits="Server.Web.BookOptions" %>
<html>
<head>
    <title>Book Options</title>
</head>
<body>
    <form id="form1" runat="server">
        <img id="imageThumbnail" runat="server" alt="Book" src="" />
        <label for="ddlStyle">Style</label>
        <select id="ddlStyle" runat="server">
        </select>
    </form>
</body>
</html>
