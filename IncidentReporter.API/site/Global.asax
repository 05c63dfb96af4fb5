<%@ Application Inherits="IncidentReporter.API.WebApiApplication" Language="C#" %>
