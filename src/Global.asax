<%@ Application Inherits="Server.Global" %>
