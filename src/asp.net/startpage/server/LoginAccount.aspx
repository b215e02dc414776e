<%@ Page Language="C#" AutoEventWireup="true" Inherits="LoginAccount" %>
