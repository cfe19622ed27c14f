<%@ Application Codebehind="Global.asax.cs" Inherits="garbeLix.WebApiApplication" Language="C#" %>
