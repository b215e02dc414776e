<%@ Page Language="C#" AutoEventWireup="true" Inherits="ThemeNav" %>
