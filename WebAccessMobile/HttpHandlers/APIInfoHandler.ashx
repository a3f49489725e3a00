<%@ WebHandler Language="C#" Class="Obnevio.WebAccessMobile.HTTPHandlers.APIInfoHandler" %>
