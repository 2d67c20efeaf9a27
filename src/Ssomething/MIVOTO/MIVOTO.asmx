<%@ WebService Language="C#" Class="MIVOTO.WebService.EDI.OpenAPI.Ssomething.MIVOTO.MIVOTO" %>
