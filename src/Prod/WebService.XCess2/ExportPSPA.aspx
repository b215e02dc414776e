<%@ Page Language="C#" AutoEventWireup="true" Inherits="ExportPSPA" %>
