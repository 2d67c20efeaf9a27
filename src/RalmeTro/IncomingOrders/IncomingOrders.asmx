<%@ WebService Language="C#" Class="MIVOTO.WebService.EDI.OpenAPI.RalmeTro.IncomingOrders.IncomingOrders" %>
