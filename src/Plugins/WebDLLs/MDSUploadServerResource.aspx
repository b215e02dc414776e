<%@ Page Language="C#" AutoEventWireup="true" Inherits="LandaLin.Core.MDSUploadServerResource" %>
