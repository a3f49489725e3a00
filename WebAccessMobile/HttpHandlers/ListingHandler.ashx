<%@ WebHandler Language="C#" Class="Obnevio.WebAccessMobile.HttpHandlers.ListingHandler" %>
