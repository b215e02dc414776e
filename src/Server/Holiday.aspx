<%@ Page Language="C#" AutoEventWireup="true" Inherits="Holiday" %>
