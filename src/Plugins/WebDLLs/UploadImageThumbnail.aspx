<%@ Page Language="C#" AutoEventWireup="true" Async="true" Inherits="LandaLin.Core.UploadImageThumbnail" %>
