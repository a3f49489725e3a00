<%@ Page Language="C#" AutoEventWireup="true" Async="true" Inherits="Obnevio.WebAccessMobile.WebAccessMobile.GetTileDataIPhone" %>
