/*
 * Checks the reading jobs of OpenAPI.asmx and of the RalmeTro Inventory service over SOAP, against
 * the rows loaded from tests/data.sql. List flattens a list reply into one dictionary per record,
 * keyed by field local names. The warehouse-wide stock and history tests instead pick their named
 * elements with Descendants. Stock checks go through AssertStock, which fixes the order of the six
 * quantity fields. The last test expects refused headers and a bad date to come back as SOAP
 * faults, read from their faultstring.
 */
using System.Xml.Linq;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>The jobs that read the database, on the rows of tests/data.sql.</summary>
    [Collection("program")]
    public class ReadTests
    {
        /// <summary>
        /// Serves both as the namespace of OpenAPI.asmx methods and of the APIHeader.
        /// </summary>
        public const string Api = "http://openapi.example/";
        /// <summary>
        /// The EDIKey these tests expect to be accepted; Refused_calls_come_back_as_faults sends a
        /// different one that must be refused.
        /// </summary>
        public const string Key = "A1B2C3D4-0000-4000-8000-000000000100";
        public const string RalmeTro = "http://openapi.empsystem.example/RalmeTro/";
        private readonly StartedProgram program;

        public ReadTests(StartedProgram program) { this.program = program; }

        /// <summary>
        /// Builds the header as raw text with no escaping, so the key must hold no XML-special
        /// characters; Soap parses it with XElement.Parse, so malformed text throws before anything
        /// is sent.
        /// </summary>
        public static string ApiHeader(string key)
        {
            return "<APIHeader xmlns=\"" + Api + "\"><EDIKey>" + key + "</EDIKey><USERID>tester</USERID></APIHeader>";
        }

        /// <summary>
        /// Same raw-text rule as ApiHeader; the password "secret!1" is expected to be accepted and
        /// "secret!2" refused.
        /// </summary>
        public static string AuthHeader(string password)
        {
            return "<AuthHeader xmlns=\"" + RalmeTro + "\"><Username>ralme</Username><Password>" + password + "</Password><Test>true</Test></AuthHeader>";
        }

        /// <summary>The records of a list reply, each as its field names and values.</summary>
        private List<Dictionary<string, string>> List(string method, params (string, object)[] args)
        {
            // Soap gives back the response element, and the records sit two levels below it:
            // response, then result, then record.
            var reply = program.Soap("OpenAPI.asmx", Api, method, ApiHeader(Key), args);
            var records = reply.Elements().SelectMany(result => result.Elements());
            // Field namespaces are dropped; ToDictionary throws if one record repeats a field
            // name.
            return records.Select(r => r.Elements().ToDictionary(f => f.Name.LocalName, f => f.Value)).ToList();
        }

        [Fact]
        public void WarehousingList_sums_the_inbound_lines_of_each_slip_in_force()
        {
            var rows = List("Get_WarehousingList", ("nec_WarehousDateFrom", "20240101"), ("nec_WarehouseDateTo", "20240131"), ("nec_WarehouseCode", "WH01"));
            // Only slips 11 and 12 are expected, in that order, each summed over its inbound
            // lines.
            Assert.Equal(new[] { "11", "12" }, rows.Select(r => r["SlipNumber"]));
            Assert.Equal(("25", "1", "첫 입고"), (rows[0]["NormalQuantity"], rows[0]["BadQuantity"], rows[0]["Memo"]));
            Assert.Equal(("7", "2"), (rows[1]["NormalQuantity"], rows[1]["BadQuantity"]));
        }

        [Fact]
        public void BackOrderList_gives_held_and_delayed_lines()
        {
            // This method takes dashed dates, while the other list methods here take yyyyMMdd.
            var rows = List("Get_BackOrderList", ("nec_OrderDateFrom", "2024-01-01"), ("nec_OrderDateTo", "2024-01-31"), ("nec_WarehouseCode", "WH01"));
            // Each line is shown as key/sequence/state/pause; the second line has an empty
            // BackOrderState and pause "Y".
            Assert.Equal(new[] { "S0002/1/40/N", "S0002/2//Y" }, rows.Select(r => r["SalesKeyNumber"] + "/" + r["SalesSequence"] + "/" + r["BackOrderState"] + "/" + r["BackOrderPauseState"]));
            Assert.Equal("이영희", rows[0]["ReceiverName"]);
        }

        [Fact]
        public void ReturnList_gives_the_returns_with_their_order_if_any()
        {
            var rows = List("Get_ReturnList", ("nec_ReturnDateFrom", "20240101"), ("nec_ReturnDateTo", "20240131"), ("nec_WarehouseCode", "WH01"));
            Assert.Equal(new[] { "701", "702", "703" }, rows.Select(r => r["SlipNumber"]));
            // Return 703 has no order, so its OrderNumber is expected as an empty string.
            Assert.Equal(new[] { "ORD-1", "ORD-1", "" }, rows.Select(r => r["OrderNumber"]));
            Assert.Equal("6890009998894", rows[1]["ReturnTrackingNumber"]);
        }

        [Fact]
        public void ReleaseList_gives_the_releases_of_one_order()
        {
            var rows = List("Get_ReleaseList", ("nec_ReleaseDateFrom", "20240101"), ("nec_ReleaseDateTo", "20240131"), ("nec_WarehouseCode", "WH01"), ("opt_OrderNumber", "ORD-1"));
            Assert.Equal(new[] { "1", "2" }, rows.Select(r => r["SlipSequence"]));
            Assert.All(rows, r => Assert.Equal(("6890001112223", "김철수"), (r["TrackingNumber"], r["ReceiverName"])));
            // An order with no releases gives an empty list, not a fault.
            Assert.Empty(List("Get_ReleaseList", ("nec_ReleaseDateFrom", "20240101"), ("nec_ReleaseDateTo", "20240131"), ("nec_WarehouseCode", "WH01"), ("opt_OrderNumber", "ORD-2")));
        }

        /// <summary>
        /// Expects the product as code/color/size and the six quantities as integers in fixed
        /// order, with sample and ETC always 0.
        /// </summary>
        private static void AssertStock(Dictionary<string, string> row, string product, int total, int normal, int bad, int returned)
        {
            Assert.Equal(product, row["ProductCode"] + "/" + row["ColorCode"] + "/" + row["SizeCode"]);
            Assert.Equal(new[] { total, normal, bad, returned, 0, 0 }, new[] { "QuantityTotal", "QuantityAvailable", "QuantityBad", "QuantityReturn", "QuantitySample", "QuantityETC" }.Select(f => int.Parse(row[f])));
        }

        [Fact]
        public void ProductStockList_spreads_the_stock_of_that_day_over_the_warehouse_types()
        {
            // RED M: on hand 10 NOR (2 reserved), 3 BAD, 1 RET; after the 10th 4 NOR came in (1
            // reserved) and 1 RET, which the stock of the 10th leaves out.
            var rows = List("Get_ProductStockList", ("nec_Date", "20240110"), ("nec_WarehouseCode", "WH01"), ("nec_ProductCode", "P100"));
            Assert.Equal(2, rows.Count);
            AssertStock(rows[0], "P100/BLUE/L", 5, 4, 0, 0);
            // On the 10th, NOR is 10-4=6 with 2-1=1 reserved, so 5 are available; BAD is 3 and RET
            // is 1-1=0. The total is 6+3+0=9, which fits total = on-hand NOR+BAD+RET.
            AssertStock(rows[1], "P100/RED/M", 9, 5, 3, 0);
        }

        [Fact]
        public void WarehouseStockList_gives_every_product_of_the_warehouse()
        {
            var reply = program.Soap("OpenAPI.asmx", Api, "Get_WarehouseStockList", ApiHeader(Key), ("nec_Date", "20240131"), ("nec_WarehouseCode", "WH01"));
            // Reading with Descendants of ProductStock makes the check independent of how deeply
            // the rows are nested.
            var rows = reply.Descendants(XName.Get("ProductStock", Api)).Select(r => r.Elements().ToDictionary(f => f.Name.LocalName, f => f.Value)).ToList();
            Assert.Equal(2, rows.Count);
            AssertStock(rows[0], "P100/BLUE/L", 5, 4, 0, 0);
            // By the 31st all moves count: available 10-2=8, bad 3, returned 1, total 10+3+1=14.
            AssertStock(rows[1], "P100/RED/M", 14, 8, 3, 1);
        }

        [Fact]
        public void ProductHistoryList_sums_the_moves_of_the_period()
        {
            var rows = List("Get_ProductHistoryList", ("nec_DateFrom", "20240101"), ("nec_DateTo", "20240110"), ("nec_WarehouseCode", "WH01"), ("nec_ProductCode", "P100"));
            // Each row is product, then in, release, return and adjust quantities; an adjustment
            // can be negative, as the -3 shows.
            Assert.Equal(new[] { "P100/BLUE/L 0 1 0 -3", "P100/RED/M 25 2 0 0" }, rows.Select(r => r["ProductCode"] + "/" + r["ColorCode"] + "/" + r["SizeCode"] + " " + r["WarehousingQuantityIn"] + " " + r["ReleaseQuantity"] + " " + r["ReturnQuantity"] + " " + r["AdjustQuantity"]));
        }

        [Fact]
        public void WarehouseHistoryList_sums_the_moves_of_every_product()
        {
            var reply = program.Soap("OpenAPI.asmx", Api, "Get_WarehouseHistoryList", ApiHeader(Key), ("nec_DateFrom", "20240101"), ("nec_DateTo", "20240131"), ("nec_WarehouseCode", "WH01"));
            var rows = reply.Descendants(XName.Get("ProductHistory", Api)).ToList();
            // RED M takes in 29 over January against 25 up to the 10th, so the 4 NOR that arrived
            // later show up here.
            Assert.Equal(new[] { "0 1 0", "29 2 1" }, rows.Select(r => r.Element(XName.Get("WarehousingQuantityIn", Api)).Value + " " + r.Element(XName.Get("ReleaseQuantity", Api)).Value + " " + r.Element(XName.Get("ReturnQuantity", Api)).Value));
        }

        [Fact]
        public void GetOrderStatus_tells_shipped_open_and_unknown_orders()
        {
            XNamespace n = RalmeTro;
            var shipped = program.Soap("RalmeTro/Inventory/Inventory.asmx", RalmeTro, "GetOrderStatus", AuthHeader("secret!1"), ("orderNumber", "RT-ORD-1")).Descendants(n + "GetOrderStatusResult").Single();
            Assert.Equal(("C", "2024-02-03T09:15:00", "UP"), (shipped.Element(n + "Status").Value, shipped.Element(n + "ShipDate").Value, shipped.Element(n + "CarrierServiceCode").Value));
            Assert.Equal(new[] { "1Z0001", "1Z0002" }, shipped.Element(n + "TrackingNumbers").Elements().Select(e => e.Value));
            // The first child of ItemInformation is skipped, and the remaining three values are
            // compared.
            Assert.Equal("3 3 0", string.Join(" ", shipped.Descendants(n + "ItemInformation").Single().Elements().Skip(1).Select(e => e.Value)));

            var open = program.Soap("RalmeTro/Inventory/Inventory.asmx", RalmeTro, "GetOrderStatus", AuthHeader("secret!1"), ("orderNumber", "RT-ORD-2")).Descendants(n + "GetOrderStatusResult").Single();
            Assert.Equal("I", open.Element(n + "Status").Value);
            Assert.Equal("RT-2 2 0 2", string.Join(" ", open.Descendants(n + "ItemInformation").Single().Elements().Select(e => e.Value)));

            var unknown = program.Soap("RalmeTro/Inventory/Inventory.asmx", RalmeTro, "GetOrderStatus", AuthHeader("secret!1"), ("orderNumber", "NO-SUCH")).Descendants(n + "GetOrderStatusResult").Single();
            // An unknown order number is expected to give Status "unknown" rather than a fault.
            Assert.Equal("unknown", unknown.Element(n + "Status").Value);
        }

        [Fact]
        public void Refused_calls_come_back_as_faults()
        {
            var wrongKey = program.Soap("OpenAPI.asmx", Api, "Get_ReturnList", ApiHeader("A1B2C3D4-0000-4000-8000-000000000200"), ("nec_ReturnDateFrom", "20240101"), ("nec_ReturnDateTo", "20240131"), ("nec_WarehouseCode", "WH01"));
            // Soap returns the Fault element itself; SOAP 1.1 faultstring is unqualified, so it is
            // looked up with no namespace.
            Assert.Contains("Header Information", wrongKey.Element("faultstring").Value);

            var wrongPassword = program.Soap("RalmeTro/Inventory/Inventory.asmx", RalmeTro, "GetOrderStatus", AuthHeader("secret!2"), ("orderNumber", "RT-ORD-1"));
            Assert.Contains("Invalid Username or Password", wrongPassword.Element("faultstring").Value);

            var notADate = program.Soap("OpenAPI.asmx", Api, "Get_ReturnList", ApiHeader(Key), ("nec_ReturnDateFrom", "2024-13-45"), ("nec_ReturnDateTo", "20240131"), ("nec_WarehouseCode", "WH01"));
            // The month 13 and day 45 are not a valid date, and the fault text is expected to name
            // the parameter.
            Assert.Contains("System.Exception: nec_ReturnDateFrom", notADate.Element("faultstring").Value);
        }
    }
}
