<%@ Page Language="C#" AutoEventWireup="true" Inherits="Corner" %>
