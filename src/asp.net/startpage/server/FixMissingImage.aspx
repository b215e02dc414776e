<%@ Page Language="C#" AutoEventWireup="true" Async="true" Inherits="FixMissingImage" %>
