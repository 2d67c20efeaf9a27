<%@ Page Language="C#" AutoEventWireup="true" Inherits="MIVOTO.WebService.EDI.OpenAPI.BraneFen.Product" %>
<!DOCTYPE html>
<html>
<head id="Head1" runat="server"><title></title></head>
<body>
    <form id="form1" runat="server"></form>
</body>
</html>
