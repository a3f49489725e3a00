<%@ Page Language="C#" AutoEventWireup="true" Inherits="Obnevio.WebAccessMobile.WebAccessMobile.BitmapAnnotation" %>
