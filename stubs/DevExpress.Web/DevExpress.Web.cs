// Stand-in for the DevExpress.Web control library, which no registry serves: the five controls
// that Valnetia/post.aspx uses, each handing on to ASP.NET's own WebControl of the same kind.
namespace DevExpress.Web
{
    public class ASPxImage : System.Web.UI.WebControls.Image { }

    public class ASPxLabel : System.Web.UI.WebControls.Label { }

    public class ASPxTextBox : System.Web.UI.WebControls.TextBox { }

    public class ASPxButton : System.Web.UI.WebControls.Button { }

    public class ASPxGridView : System.Web.UI.WebControls.GridView { }
}
