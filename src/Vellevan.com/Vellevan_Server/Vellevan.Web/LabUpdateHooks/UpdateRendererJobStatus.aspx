<%@ Page Language="C#" AutoEventWireup="true" Inherits="UpdateRendererJobStatus" %>
