<%@ Page Language="C#" AutoEventWireup="true" Inherits="Obnevio.WebAccessMobileCommon.Pages.WAMThumbnail" %>
