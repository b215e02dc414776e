<%@ Page Language="C#" AutoEventWireup="true" Inherits="Layout" %>
