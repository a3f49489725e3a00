<%@ WebHandler Language="C#" Class="Obnevio.WebAccessMobile.HttpHandlers.ImportStatusHandler" %>
