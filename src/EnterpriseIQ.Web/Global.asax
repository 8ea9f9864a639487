<%@ Application Codebehind="Global.asax.cs" Inherits="EnterpriseIQ.Web.MvcApplication" Language="C#" %>
