namespace MIVOTO.WebService.EDI.OpenAPI.Valnetia
{
    public partial class post
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
        protected global::DevExpress.Web.ASPxImage ASPxImage1;
        protected global::DevExpress.Web.ASPxLabel ASPxLabel2;
        protected global::DevExpress.Web.ASPxTextBox txtKeyword;
        protected global::DevExpress.Web.ASPxButton btnSearch;
        protected global::DevExpress.Web.ASPxLabel lblError;
        protected global::DevExpress.Web.ASPxLabel ASPxLabel1;
        protected global::DevExpress.Web.ASPxGridView grdRelease;
        protected global::DevExpress.Web.ASPxLabel ASPxLabel3;
        protected global::DevExpress.Web.ASPxLabel ASPxLabel4;
        protected global::DevExpress.Web.ASPxLabel txtrecevnm;
        protected global::DevExpress.Web.ASPxLabel ASPxLabel5;
        protected global::DevExpress.Web.ASPxLabel txtregino;
        protected global::DevExpress.Web.ASPxLabel ASPxLabel6;
        protected global::DevExpress.Web.ASPxLabel txtmailtypenm;
        protected global::DevExpress.Web.ASPxLabel ASPxLabel7;
        protected global::DevExpress.Web.ASPxGridView grditemlist;
    }
}
