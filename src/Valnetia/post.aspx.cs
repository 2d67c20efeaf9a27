/*
 * Web page that finds a shipment by order number or tracking number and shows its postal tracking
 * history. The search reads the sales and release tables. A single match is traced automatically;
 * several matches are only listed in the release grid; no match sends the keyword itself to the
 * tracking service as a tracking number. TracePost calls the tracking REST endpoint, deserializes
 * the XML into trace and item, and binds a four-column event table to the second grid. Opening the
 * page with the t query parameter fills the keyword box and runs the search on first load.
 */
using System;
using System.Data;
using System.Text;
using System.Data.SqlClient;

using DevExpress.Web;

using MIVOTO.WebService.EDI.OpenAPI.Classes;
using System.Xml.Serialization;
using System.Xml;
using System.Xml.Schema;
using System.IO;

namespace MIVOTO.WebService.EDI.OpenAPI.Valnetia
{
    /// <summary>
    /// XML shape of the tracking response. XmlSerializer maps the root element to this type's name
    /// and child elements to property names, so the lowercase names must match the response
    /// exactly.
    /// </summary>
    public class trace
    {
        public string sendnm { get; set; }
        public string recevnm { get; set; }
        public string regino { get; set; }
        public string mailtypenm { get; set; }
        public string mailkindnm { get; set; }
        public string eventymd { get; set; }
        public string eventnm { get; set; }
        public string signernm { get; set; }
        public string relationnm { get; set; }
        /// <summary>
        /// Repeated event entries; this is null when the response contains none, a case TracePost
        /// handles.
        /// </summary>
        public item[] itemlist { get; set; }
    }

    /// <summary>
    /// One tracking event; sortingdate and eventhms are joined into a single display column.
    /// </summary>
    public class item
    {
        public string sortingdate { get; set; }
        public string eventhms { get; set; }
        public string eventregiponm { get; set; }
        public string tracestatus { get; set; }
        public string delivrsltnm { get; set; }
        public string nondelivreasnnm { get; set; }
        public string postmannm { get; set; }
    }

    public partial class post : System.Web.UI.Page
    {
        /// <summary>
        /// On the first request only, a non-empty t parameter fills the keyword box and calls the
        /// search handler directly with null arguments, which that handler does not read. Focus is
        /// set on every load.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            if (!IsPostBack)
            {
                if (Request.QueryString.Get("t") != null && Request.QueryString.Get("t") != "")
                {
                    txtKeyword.Text = Request.QueryString.Get("t");
                    btnSearch_Click(null, null);
                }
            }

            txtKeyword.Focus();
        }

        /// <summary>
        /// Clears earlier results, then searches. Any exception, including one from the tracking
        /// call, is shown in lblError, and the finally block re-enables the button.
        /// </summary>
        protected void btnSearch_Click(object sender, EventArgs e)
        {
            try
            {
                btnSearch.Enabled = false;

                txtrecevnm.Text = "";
                txtregino.Text = "";
                txtmailtypenm.Text = "";

                grdRelease.DataSource = null;
                grdRelease.DataBind();

                grditemlist.DataSource = null;
                grditemlist.DataBind();

                StringBuilder SQL = new StringBuilder();

                SqlParameter[] arrParam = new SqlParameter[1];
                // The keyword is bound once as a parameter and compared both with the order's
                // EX_UNIQUE1 and with tracking numbers whose CD_DELIOUT is '03'.
                arrParam[0] = new SqlParameter("@KEYWORD", txtKeyword.Text);

                // The inner union collects (contract, NO_PM1) pairs matched either way, and its
                // GROUP BY merges a pair matched both ways. The outer query then gives one row per
                // release date, contract, order number and tracking number, newest first.
                SQL.AppendLine("	SELECT     										                                                    ");
                SQL.AppendLine("	A.DT_CHDATE,                                                                            ");
                SQL.AppendLine("	A.CD_CONTRACT,                                                                          ");
                SQL.AppendLine("	C.EX_UNIQUE1,                                                                           ");
                SQL.AppendLine("	A.NO_TNUM                                                                               ");
                SQL.AppendLine("	FROM T_RELEASEONLINE A                                                                  ");
                SQL.AppendLine("		INNER JOIN (                                                                        ");
                SQL.AppendLine("					SELECT                                                                  ");
                SQL.AppendLine("					CD_CONTRACT,                                                            ");
                SQL.AppendLine("					NO_PM1                                                                  ");
                SQL.AppendLine("					FROM                                                                    ");
                SQL.AppendLine("					(                                                                       ");
                SQL.AppendLine("						SELECT                                                              ");
                SQL.AppendLine("						CD_CONTRACT,                                                        ");
                SQL.AppendLine("						NO_PM1                                                          ");
                SQL.AppendLine("						FROM T_SALESONLINE                                             		");
                SQL.AppendLine("						WHERE EX_UNIQUE1 = @KEYWORD                               			");
                SQL.AppendLine("						UNION ALL                                                           ");
                SQL.AppendLine("						SELECT                                                              ");
                SQL.AppendLine("						CD_CONTRACT,                                                        ");
                SQL.AppendLine("						NO_PM1                                                          ");
                SQL.AppendLine("						FROM T_RELEASEONLINE                                             	");
                SQL.AppendLine("						WHERE NO_TNUM = @KEYWORD AND CD_DELIOUT = '03'			       ");
                SQL.AppendLine("					) A                                                                     ");
                SQL.AppendLine("					GROUP BY CD_CONTRACT, NO_PM1                                            ");
                SQL.AppendLine("					) B ON A.CD_CONTRACT = B.CD_CONTRACT AND A.NO_PM1 = B.NO_PM1            ");
                SQL.AppendLine("		INNER JOIN T_SALESONLINE C ON B.CD_CONTRACT = C.CD_CONTRACT AND B.NO_PM1 = C.NO_PM1     ");
                SQL.AppendLine("	GROUP BY                                                                                ");
                SQL.AppendLine("	A.DT_CHDATE,                                                                            ");
                SQL.AppendLine("	A.CD_CONTRACT,                                                                          ");
                SQL.AppendLine("	C.EX_UNIQUE1,                                                                           ");
                SQL.AppendLine("	A.NO_TNUM                                                                               ");
                SQL.AppendLine("	ORDER BY                                                                                ");
                SQL.AppendLine("	A.DT_CHDATE DESC,                                                                       ");
                SQL.AppendLine("	A.CD_CONTRACT,                                                                          ");
                SQL.AppendLine("	C.EX_UNIQUE1,                                                                           ");
                SQL.AppendLine("	A.NO_TNUM                                                                               ");

                using (DataManager dm = new DataManager())
                {
                    // The SQL itself has no contract condition; 100065 and "NaN" are only
                    // arguments to the DataManager call.
                    using (DataSet DS = dm.GetDataSetNoEncoding(100065, CommandType.Text, SQL.ToString(), arrParam, 1000, IsolationLevel.ReadCommitted, "NaN", "", this.ToString(), false))
                    {
                        // Exactly one row: it is shown and its tracking number is traced. This
                        // happens even when the keyword was an order number, because the row's
                        // NO_TNUM is used.
                        if (DS.Tables[0].Rows.Count == 1)
                        {
                            grdRelease.DataSource = DS.Tables[0];
                            grdRelease.DataBind();

                            TracePost(DS.Tables[0].Rows[0]["NO_TNUM"].ToString());
                        }
                        else if (DS.Tables[0].Rows.Count > 1)
                        {
                            // Several rows are listed without tracing any of them, so the user
                            // must search again with a single tracking number.
                            grdRelease.DataSource = DS.Tables[0];
                            grdRelease.DataBind();
                        }
                        else
                        {
                            // With no database match, the keyword is treated as a tracking number
                            // and sent unchanged.
                            TracePost(txtKeyword.Text);
                        }
                    }
                }


            }
            catch (Exception ex)
            {
                lblError.Text = ex.Message;
            }
            finally
            {
                btnSearch.Enabled = true;
            }
        }

        /// <summary>
        /// Resets the detail labels and event grid, then fetches and shows the trace for NO_TNUM.
        /// The guard tests the keyword box, not NO_TNUM.
        /// </summary>
        private void TracePost(string NO_TNUM)
        {
            txtrecevnm.Text = "";
            txtregino.Text = "";
            txtmailtypenm.Text = "";

            grditemlist.DataSource = null;
            grditemlist.DataBind();

            if (txtKeyword.Text.Trim().Length > 0)
            {
                // The endpoint comes from the EPostUrl app setting, with a built-in fallback when
                // the setting is absent.
                string _url = System.Configuration.ConfigurationManager.AppSettings["EPostUrl"] ?? "http://biz.epost.go.kr/KpostPortal/openapi";
                string _key = "YOUR_EPOST_API_KEY";
                // Escaping keeps characters such as & or spaces in the tracking number from
                // breaking the query string.
                string _query = Uri.EscapeDataString(NO_TNUM);

                string _restUrl = _url + "?regkey=" + _key + "&target=trace&query=" + _query;

                XmlSerializer serial = new XmlSerializer(typeof(trace));

                trace traceResult;
                // XmlReader.Create fetches the URL itself; network and XML errors propagate to
                // btnSearch_Click, which shows the message.
                using (XmlReader reader = XmlReader.Create(_restUrl))
                {
                    traceResult = (trace)serial.Deserialize(reader);
                }
                // Receiver and sender share one label as "receiver (sender)"; a missing value
                // leaves empty text around the parentheses.
                txtrecevnm.Text = traceResult.recevnm + " (" + traceResult.sendnm + ")";
                txtregino.Text = traceResult.regino;
                txtmailtypenm.Text = traceResult.mailtypenm;

                // The column names must match the field names bound in the event grid. The memo
                // column is filled only for the two status values tested below.
                DataTable dtList = new DataTable();
                dtList.Columns.Add("sortingdate", typeof(string));
                dtList.Columns.Add("eventregiponm", typeof(string));
                dtList.Columns.Add("tracestatus", typeof(string));
                dtList.Columns.Add("memo", typeof(string));

                // A response without an itemlist yields an empty table rather than a null
                // reference.
                foreach (item traceItem in traceResult.itemlist ?? new item[0])
                {
                    DataRow dr = dtList.NewRow();

                    dr["sortingdate"] = (traceItem.sortingdate + " " + traceItem.eventhms);
                    dr["eventregiponm"] = traceItem.eventregiponm;
                    dr["tracestatus"] = traceItem.tracestatus;
                    dr["memo"] = "";

                    // For the first status value, the memo names the person from the event's own
                    // postmannm. For the second, it uses the trace's top-level signer and
                    // relation, so every event with that status shows the same signer.
                    if (traceItem.tracestatus == "배달준비")
                    {
                        if (traceItem.postmannm != null && traceItem.postmannm.Length > 0)
                        {
                            dr["memo"] = "집배원 : " + traceItem.postmannm;
                        }
                    }
                    else if (traceItem.tracestatus == "배달완료")
                    {
                        if (traceResult.signernm != null && traceResult.signernm.Length > 0)
                        {
                            dr["memo"] = "수령인 : " + traceResult.signernm + " (" + traceResult.relationnm + ")";
                        }
                    }

                    dtList.Rows.Add(dr);
                }

                grditemlist.DataSource = dtList;
                grditemlist.DataBind();
            }
        }
    }
}
