<%@ WebService Language="C#" Class="MIVOTO.WebService.EDI.OpenAPI.API" %>
