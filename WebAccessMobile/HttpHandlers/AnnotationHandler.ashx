<%@ WebHandler Language="C#" Class="Obnevio.WebAccessMobile.HttpHandlers.AnnotationHandler" %>
