<%@ WebHandler Language="C#" Class="Obnevio.WebAccessMobile.HTTPHandlers.ElectronicFileHandler" %>
