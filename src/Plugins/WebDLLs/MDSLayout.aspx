<%@ Page Language="C#" AutoEventWireup="true" Inherits="MDSLayout" %>
