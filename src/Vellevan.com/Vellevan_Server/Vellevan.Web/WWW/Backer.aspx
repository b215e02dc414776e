<%@ Page Language="C#" AutoEventWireup="true" Inherits="Backer" %>
