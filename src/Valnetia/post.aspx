<%@ Page Language="C#" AutoEventWireup="true" Inherits="MIVOTO.WebService.EDI.OpenAPI.Valnetia.post" %>
<%@ Register Assembly="DevExpress.Web" Namespace="DevExpress.Web" TagPrefix="dx" %>
<!DOCTYPE html>
<html>
<head runat="server"><title>배송조회</title></head>
<body>
    <form id="form1" runat="server">
        <dx:ASPxImage ID="ASPxImage1" runat="server" />
        <dx:ASPxLabel ID="ASPxLabel2" runat="server" Text="주문번호 / 송장번호" />
        <dx:ASPxTextBox ID="txtKeyword" runat="server" />
        <dx:ASPxButton ID="btnSearch" runat="server" Text="조회" OnClick="btnSearch_Click" />
        <dx:ASPxLabel ID="lblError" runat="server" EnableViewState="false" />
        <dx:ASPxLabel ID="ASPxLabel1" runat="server" Text="출고" />
        <dx:ASPxGridView ID="grdRelease" runat="server" />
        <dx:ASPxLabel ID="ASPxLabel3" runat="server" Text="배송" />
        <dx:ASPxLabel ID="ASPxLabel4" runat="server" Text="받는 분" />
        <dx:ASPxLabel ID="txtrecevnm" runat="server" />
        <dx:ASPxLabel ID="ASPxLabel5" runat="server" Text="등기번호" />
        <dx:ASPxLabel ID="txtregino" runat="server" />
        <dx:ASPxLabel ID="ASPxLabel6" runat="server" Text="우편물 종류" />
        <dx:ASPxLabel ID="txtmailtypenm" runat="server" />
        <dx:ASPxLabel ID="ASPxLabel7" runat="server" Text="배송 내역" />
        <dx:ASPxGridView ID="grditemlist" runat="server" />
    </form>
</body>
</html>
