<%@ Page Language="C#" AutoEventWireup="true" Inherits="ThemeBackgrounds" %>
