<%@ WebService Language="C#" Class="MIVOTO.WebService.EDI.OpenAPI.Ssomething.Front.Front" %>
