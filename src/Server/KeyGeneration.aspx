<%@ Page Language="C#" AutoEventWireup="true" Inherits="KeyGeneration" %>
<html>
<head>
    <title>Key Generation</title>
</head>
<body>
    <form id="Form1" runat="server">
        <h2><asp:Label ID="Label1" runat="server" Text="Pilot.xml encryption key generation" /></h2>
        <p>
            <asp:Label ID="ModuleName" runat="server" Text="Module name" AssociatedControlID="ModuleNameValue" />
            <asp:TextBox ID="ModuleNameValue" runat="server" OnTextChanged="ModuleNameValue_TextChanged" />
        </p>
        <p>
            <asp:Label ID="ModuleSet" runat="server" Text="Module set" AssociatedControlID="ModuleSetValue" />
            <asp:TextBox ID="ModuleSetValue" runat="server" />
        </p>
        <input id="Submit" type="submit" value="Generate" runat="server" onserverclick="Submit_ServerClick" />
        <p>
            <asp:TextBox ID="scrambledKeys" runat="server" TextMode="MultiLine" Rows="4" Columns="100" />
        </p>
    </form>
</body>
</html>
