<%@ WebService Language="c#" Codebehind="HttpConnectWS.asmx.cs" Class="SolvoVel.HttpConnect.WebService.HttpConnectWS" %>
