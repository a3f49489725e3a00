<%@ Application Language="C#" Inherits="Obnevio.WebAccessMobile.Global" %>
