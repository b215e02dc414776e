<%@ Page Language="C#" AutoEventWireup="true" Inherits="Server.UserProjectPublishList" %>
