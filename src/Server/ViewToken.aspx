<%@ Page Language="C#" AutoEventWireup="true" Inherits="ViewToken" %>
<html>
<head>
    <title>View Token</title>
</head>
<body>
    <form id="Form1" runat="server">
        <h2><asp:Label ID="Label1" runat="server" Text="Decrypt a login token" AssociatedControlID="scrambledKeys" /></h2>
        <p><asp:TextBox ID="scrambledKeys" runat="server" TextMode="MultiLine" Rows="4" Columns="100" /></p>
        <input id="Submit" type="submit" value="Decrypt" runat="server" onserverclick="Submit_ServerClick" />
        <p><asp:TextBox ID="clearKeys" runat="server" TextMode="MultiLine" Rows="8" Columns="100" /></p>
    </form>
</body>
</html>
