<%@ Application Codebehind="Global.asax.cs" Inherits="SolvoVel.HttpConnect.WebService.Global" %>
