<%@ WebHandler Language="C#" Class="Obnevio.WebAccessMobile.HttpHandlers.GetBriefcaseHandler" %>
