<%@ Page Language="C#" AutoEventWireup="true" Inherits="Obnevio.WebAccessMobile.Dialogs.About" %>
