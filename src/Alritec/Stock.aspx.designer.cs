namespace MIVOTO.WebService.EDI.OpenAPI.Alritec
{
    public partial class Stock
    {
        protected global::System.Web.UI.HtmlControls.HtmlHead Head1;

        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
    }
}
