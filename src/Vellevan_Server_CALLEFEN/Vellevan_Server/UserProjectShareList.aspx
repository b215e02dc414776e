<%@ Page Language="C#" AutoEventWireup="true" Inherits="Server.UserProjectShareList" %>
