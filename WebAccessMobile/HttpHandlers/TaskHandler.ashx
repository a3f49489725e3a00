<%@ WebHandler Language="C#" Class="Obnevio.WebAccessMobile.HTTPHandlers.TaskHandler" %>
