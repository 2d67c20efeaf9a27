/*
 * These tests drive the program's writing endpoints: the OpenAPI SOAP set methods, the RalmeTro
 * order import, the BraneFen JSON pages and the Alritec stock form. After each call they read the
 * database through program.Rows to check what was stored and the EDI log row. Call wraps a record
 * in the OpenAPI header with ReadTests' key, and Record builds that record, leaving out null
 * fields so a test can omit a required one. Log finds a log row by its exact reply text. The tests
 * share one program through the "program" collection, so each test uses its own order numbers.
 */
using System.Net;
using System.Text.Json;
using System.Xml.Linq;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>The jobs that write: the OpenAPI and RalmeTro set calls and the JSON pages, each with its EDI log row.</summary>
    [Collection("program")]
    public class WriteTests
    {
        /// <summary>
        /// Taken from ReadTests so both classes authenticate with the same key and qualify elements
        /// in the same namespace.
        /// </summary>
        private const string Key = ReadTests.Key;
        private static readonly XNamespace Api = ReadTests.Api;
        private readonly StartedProgram program;

        public WriteTests(StartedProgram program) { this.program = program; }

        private XElement Call(string method, XElement argument)
        {
            // The record is passed as a parameter named after its own local name. The first child
            // of what program.Soap returns is the reply record that Field and Cancelled read.
            return program.Soap("OpenAPI.asmx", ReadTests.Api, method, ReadTests.ApiHeader(Key), (argument.Name.LocalName, argument)).Elements().First();
        }

        private static XElement Record(string name, params (string Field, object Value)[] fields)
        {
            // Fields whose value is null are skipped, not written empty, which is how the refusal
            // test drops nec_ReceiverName; an empty string still yields an empty element. Values
            // such as the int quantity become element text. Only the fields get the Api namespace,
            // because name is a plain string.
            return new XElement(name, fields.Where(f => f.Value != null).Select(f => new XElement(Api + f.Field, f.Value)));
        }

        private string Field(XElement reply, string name)
        {
            // Gives null for an absent element instead of throwing, so a missing field fails only
            // at the assert.
            return reply.Element(Api + name)?.Value;
        }

        private XElement Order(string number, string receiver, string product, string color, string size, string barcode, int quantity)
        {
            // Every order is dated 2024-03-01, which the database stores as 20240301, as the line
            // query in OrderMasterDetail_adds_lines_to_one_order filters.
            return Call("Set_OrderMasterDetailInformation", Record("orderMasterDetail", ("key_OrderDate", "2024-03-01"), ("key_OrderNumber", number),
                ("nec_CompanyCode", "SHOP1"), ("nec_BuyerName", "Kim"), ("nec_ReceiverName", receiver), ("nec_ReceiverCellphone", "010-1234"),
                ("nec_ReceiverAddress", "Seoul"), ("nec_ProductCode", product), ("opt_ColorCode", color), ("opt_SizeCode", size),
                ("opt_BarCode", barcode), ("nec_Quantity", quantity), ("opt_Price", "1500.50")));
        }

        /// <summary>The newest EDI log row whose reply is the given text.</summary>
        private Dictionary<string, object> Log(string reply)
        {
            // NM_REPLY must equal the whole reply text. Ordering by rowid descending picks the
            // newest match, and First throws when no row has that reply.
            return program.Rows("SELECT * FROM T_EDILOG WHERE NM_REPLY = @reply ORDER BY rowid DESC", ("@reply", reply)).First();
        }

        [Fact]
        public void CompanyInformation_saves_customers_and_suppliers_and_reads_them_back()
        {
            var sales = Call("Set_CompanyInformation", Record("company", ("Do", "INSERT"), ("key_CompanyCode", "SL01"), ("nec_CompanyName", "판매처"), ("nec_CompanyType", "forSales"), ("opt_ContactName", "Park")));
            Assert.Equal(("Success", "Park"), (Field(sales, "ret_ReturnValue"), Field(sales, "opt_ContactName")));
            var buying = Call("Set_CompanyInformation", Record("company", ("Do", "INSERT"), ("key_CompanyCode", "IP01"), ("nec_CompanyName", "매입처"), ("nec_CompanyType", "forBuying"), ("opt_ContactZip", "04524")));
            Assert.Equal("Success", Field(buying, "ret_ReturnValue"));

            var read = Call("Set_CompanyInformation", Record("company", ("Do", "SELECT"), ("key_CompanyCode", "IP01"), ("nec_CompanyName", "-"), ("nec_CompanyType", "forBuying")));
            Assert.Equal(("Success", "매입처", "04524"), (Field(read, "ret_ReturnValue"), Field(read, "nec_CompanyName"), Field(read, "opt_ContactZip")));
            // The company is stored under contract 100, the contract these tests expect Key to
            // belong to, with the contact name sent in the INSERT.
            Assert.Single(program.Rows("SELECT * FROM T_COMPANYSL WHERE CD_CONTRACT = 100 AND CD_COMPANYSL = 'SL01' AND NM_CONTACTSL = 'Park'"));

            var deleted = Call("Set_CompanyInformation", Record("company", ("Do", "DELETE"), ("key_CompanyCode", "SL01"), ("nec_CompanyName", "판매처"), ("nec_CompanyType", "forSales")));
            // Deleting SL01 as a sales company is expected to answer "Not Exist" rather than
            // Success.
            Assert.Equal("Not Exist", Field(deleted, "ret_ReturnValue"));
        }

        [Fact]
        public void OrderMasterDetail_adds_lines_to_one_order()
        {
            var first = Order("WEB-1", "Lee", "P100", "RED", "M", "8800000000011", 2);
            var second = Order("WEB-1", "Lee", "P100", "BLUE", "L", "8800000000028", 1);
            // The first call for an order number and date creates the order, with sales sequence 1
            // and order state "10".
            Assert.Equal(("Success", "1", "10"), (Field(first, "ret_ReturnValue"), Field(first, "ret_SalesSequence"), Field(first, "ret_OrderState")));
            Assert.Equal(("Success", "2"), (Field(second, "ret_ReturnValue"), Field(second, "ret_SalesSequence")));
            // The second line under the same number and date is appended as sequence 2 with the
            // same sales key.
            Assert.Equal(Field(first, "ret_SalesKeyNumber"), Field(second, "ret_SalesKeyNumber"));
            // The barcode is passed as null and so is omitted. The stored line still gets
            // 8800000000035, the barcode the product page test reports for P200, so the program
            // takes it from the product data.
            var third = Order("WEB-1", "Lee", "P200", "BLK", "XL", null, 1);
            Assert.Equal(("Success", "3"), (Field(third, "ret_ReturnValue"), Field(third, "ret_SalesSequence")));

            var lines = program.Rows("SELECT D.NO_PM2, D.CD_COLOR, D.CD_BARCODE, S.EX_TNAME FROM T_SALESONLINEDETAIL D INNER JOIN T_SALESONLINE S ON S.CD_CONTRACT = D.CD_CONTRACT AND S.NO_PM1 = D.NO_PM1 WHERE S.EX_UNIQUE1 = 'WEB-1' AND S.DT_DATE = '20240301' ORDER BY D.NO_PM2");
            // Each row is formatted as sequence, colour, receiver and barcode, so every line
            // carries the receiver name sent in its call.
            Assert.Equal(new[] { "1 RED Lee 8800000000011", "2 BLUE Lee 8800000000028", "3 BLK Lee 8800000000035" }, lines.Select(l => l["NO_PM2"] + " " + l["CD_COLOR"] + " " + l["EX_TNAME"] + " " + l["CD_BARCODE"]));
        }

        private static string[] Cancelled(XElement reply)
        {
            // Each child of the reply is one cancelled line, formatted as sequence:message, e.g.
            // "1:Success". Value throws if either element is absent.
            return reply.Elements().Select(d => d.Element(Api + "SalesSequence").Value + ":" + d.Element(Api + "ReturnMessage").Value).ToArray();
        }

        [Fact]
        public void CancelOrderByOrderNumber_cancels_every_line()
        {
            Order("WEB-2", "Lee", "P100", "RED", "M", "8800000000011", 1);
            Order("WEB-2", "Lee", "P200", "BLK", "XL", "8800000000035", 3);
            // Cancelling by order date and number covers both lines of WEB-2.
            var reply = Call("Set_CancelOrderByOrderNumber", Record("cancelorder", ("key_OrderDate", "2024-03-01"), ("key_OrderNumber", "WEB-2")));
            Assert.Equal(new[] { "1:Success", "2:Success" }, Cancelled(reply));
        }

        [Fact]
        public void CancelOrderBySalesKeyNumber_cancels_that_order_only()
        {
            string key = Field(Order("WEB-3", "Lee", "P100", "RED", "M", "8800000000011", 1), "ret_SalesKeyNumber");
            Order("WEB-4", "Lee", "P100", "RED", "M", "8800000000011", 1);
            var reply = Call("Set_CancelOrderBySalesKeyNumber", Record("cancelorder", ("key_SalesKeyNumber", key)));
            Assert.Equal(new[] { "1:Success" }, Cancelled(reply));
            // WEB-4 keeps state "10", the state a new order gets, which shows the cancel by sales
            // key touched WEB-3 only.
            Assert.Equal("10", program.Rows("SELECT D.CD_OSTATE FROM T_SALESONLINEDETAIL D INNER JOIN T_SALESONLINE S ON S.CD_CONTRACT = D.CD_CONTRACT AND S.NO_PM1 = D.NO_PM1 WHERE S.EX_UNIQUE1 = 'WEB-4'").Single()["CD_OSTATE"]);
        }

        private static XElement RalmeTroOrder(string number, string telephone, params (string Item, int Quantity)[] lines)
        {
            // Every element is put in the RalmeTro namespace. A null telephone becomes null
            // content, which XElement ignores, so ShipToTelephone is left out entirely.
            XNamespace n = ReadTests.RalmeTro;
            return new XElement(n + "Order", new XElement(n + "OrderNumber", number), new XElement(n + "CreateDate", "2024-03-01T10:00:00"),
                new XElement(n + "RequiredShipDate", "2024-03-04T00:00:00"), new XElement(n + "ShipToName", "John"), new XElement(n + "ShipToAddr1", "1 Main St"),
                telephone == null ? null : new XElement(n + "ShipToTelephone", telephone),
                new XElement(n + "OrderDetails", lines.Select(l => new XElement(n + "OrderDetail", new XElement(n + "ItemID", l.Item), new XElement(n + "Quantity", l.Quantity)))));
        }

        [Fact]
        public void OrderImport_saves_every_line_and_GetOrderStatus_shows_them()
        {
            var reply = program.Soap("RalmeTro/IncomingOrders/IncomingOrders.asmx", ReadTests.RalmeTro, "OrderImport", ReadTests.AuthHeader("secret!1"), ("Orders", new XElement("Orders", RalmeTroOrder("RT-NEW-1", "555-0100", ("RT-1", 2), ("RT-2", 1)))));
            // The reply lists each line as order:Success(item) followed by "/", in the order the
            // lines were sent.
            Assert.Equal("RT-NEW-1:Success(RT-1)/RT-NEW-1:Success(RT-2)/", reply.Value);

            XNamespace n = ReadTests.RalmeTro;
            var status = program.Soap("RalmeTro/Inventory/Inventory.asmx", ReadTests.RalmeTro, "GetOrderStatus", ReadTests.AuthHeader("secret!1"), ("orderNumber", "RT-NEW-1")).Descendants(n + "GetOrderStatusResult").Single();
            Assert.Equal("I", status.Element(n + "Status").Value);
            Assert.Equal(new[] { "RT-1", "RT-2" }, status.Descendants(n + "PartNumber").Select(e => e.Value));
            // The stored date is 20240304, taken from RequiredShipDate rather than CreateDate
            // 2024-03-01, and the order is stored under contract 1.
            Assert.Equal("20240304", program.Rows("SELECT DT_DATE FROM T_SALESONLINE WHERE CD_CONTRACT = 1 AND EX_UNIQUE1 = 'RT-NEW-1'").Single()["DT_DATE"]);
        }

        [Fact]
        public void Companyip_page_saves_the_suppliers_and_logs_the_exchange()
        {
            string reply = program.PostJson("BraneFen/Companyip.aspx", "{\"EDI_KEY\":\"" + Key + "\",\"YN_LASTSEND\":\"N\",\"DATA_LIST\":[{\"CD_COMPANYIP\":\"V10\",\"NM_COMPANYIP\":\"위탁처\",\"CD_COMPANYIPTYPE\":\"위탁\"},{\"CD_COMPANYIP\":\"V11\",\"NM_COMPANYIP\":\"사입처\",\"CD_COMPANYIPTYPE\":\"사입\",\"NM_ADDRIP\":\"annulled lot, Busan\"}]}");
            Assert.Equal("{\"YN_RESULT\":\"Y\",\"NO_FAILCOUNT\":\"0\"}", reply);
            var saved = program.Rows("SELECT CD_COMPANYIP, CD_COMPANYIPTYPE, NM_ADDRIP FROM T_COMPANYIP WHERE CD_CONTRACT = 100 AND CD_COMPANYIP IN ('V10', 'V11') ORDER BY CD_COMPANYIP");
            // The two type words are stored as R and B. The absent address reads back as nothing,
            // which leaves the trailing space in "V10 R ".
            Assert.Equal(new[] { "V10 R ", "V11 B annulled lot, Busan" }, saved.Select(r => r["CD_COMPANYIP"] + " " + r["CD_COMPANYIPTYPE"] + " " + r["NM_ADDRIP"]));
            var log = Log(reply);
            // Integers come back from the database as long, hence 2L and 0L: two records were
            // received and none failed.
            Assert.Equal((100L, "IN", "OUT", 2L, 0L), (log["CD_CONTRACT"], log["CD_OUTIN"], log["CD_REPLY"], log["NO_COUNT"], log["NO_FAIL"]));
            // Part of the logged request text is masked with asterisks.
            Assert.Contains("****", (string)log["NM_EDI"]);
        }

        [Fact]
        public void Invoice_page_saves_the_invoice_of_an_order()
        {
            string reply = program.PostJson("BraneFen/Invoice.aspx", "{\"EDI_KEY\":\"" + Key + "\",\"YN_LASTSEND\":\"Y\",\"DATA_LIST\":[{\"NO_PAY\":\"ORD-2\",\"NO_INVOICE\":\"INV-2\",\"NM_ETC1\":\"annulled shop\",\"NM_ETC30\":\"last\"}]}");
            // With YN_LASTSEND "Y" the reply carries RESULT_LIST, which lists failed records and
            // is empty here. The "N" batch above answered with NO_FAILCOUNT instead.
            Assert.Equal("{\"YN_RESULT\":\"Y\",\"RESULT_LIST\":[]}", reply);
            var invoice = program.Rows("SELECT * FROM T_INVOICE WHERE CD_CONTRACT = 100 AND NO_PAY = 'ORD-2'").Single();
            Assert.Equal(("INV-2", "annulled shop", "last"), (invoice["NO_INVOICE"], invoice["NM_ETC1"], invoice["NM_ETC30"]));
            // Each Log call runs the query again and returns the same newest row.
            Assert.Equal((1L, 0L), (Log(reply)["NO_COUNT"], Log(reply)["NO_FAIL"]));
        }

        /// <summary>
        /// 240 x 120 PNGs, item.png in RGB and palette.png with a palette, each served once on
        /// loopback for the product page to fetch.
        /// </summary>
        private static string ServeImages()
        {
            // Reverses the byte order before BitConverter, so that on a little-endian machine the
            // bytes come out most significant first, as PNG lengths, sizes and CRCs need.
            static byte[] BigEndian(int value) => BitConverter.GetBytes(System.Buffers.Binary.BinaryPrimitives.ReverseEndianness(value));
            // The CRC-32 that PNG uses: start at all ones, process each byte bit by bit with the
            // reflected polynomial, and invert at the end.
            static int Crc(byte[] data)
            {
                uint c = 0xFFFFFFFF;
                foreach (byte b in data)
                {
                    c ^= b;
                    for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                }
                return (int)~c;
            }
            static byte[] Png(byte colorType, int bytesPerPixel, byte[] palette)
            {
                var pixels = new MemoryStream();
                using (var z = new System.IO.Compression.ZLibStream(pixels, System.IO.Compression.CompressionLevel.Fastest, true))
                    for (int y = 0; y < 120; y++) z.Write(new byte[] { 0 }.Concat(Enumerable.Range(0, 240 * bytesPerPixel).Select(x => (byte)((x + y) % (palette == null ? 256 : 4)))).ToArray());
                var png = new MemoryStream();
                // The fixed PNG file signature.
                png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });
                void Chunk(string type, byte[] data)
                {
                    var body = System.Text.Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
                    // A chunk is written as the data length, then type plus data, then the CRC of
                    // type plus data.
                    png.Write(BigEndian(data.Length)); png.Write(body); png.Write(BigEndian(Crc(body)));
                }
                // IHDR holds width 240 and height 120, then bit depth 8, the colour type, and 0
                // for compression, filter and interlace.
                Chunk("IHDR", BigEndian(240).Concat(BigEndian(120)).Concat(new byte[] { 8, colorType, 0, 0, 0 }).ToArray());
                // PLTE is written only for the palette image, and before IDAT, as PNG requires.
                if (palette != null) Chunk("PLTE", palette);
                Chunk("IDAT", pixels.ToArray());
                Chunk("IEND", new byte[0]);
                return png.ToArray();
            }
            // item.png uses colour type 2 with three bytes per pixel. palette.png uses type 3 with
            // one byte per pixel and a 12-byte palette, three bytes per entry, so four entries.
            var images = new Dictionary<string, byte[]> { ["/item.png"] = Png(2, 3, null), ["/palette.png"] = Png(3, 1, new byte[] { 255, 0, 0, 0, 255, 0, 0, 0, 255, 255, 255, 255 }) };
            var listener = new HttpListener();
            // The fixed loopback port must match the base URL returned below.
            listener.Prefixes.Add("http://127.0.0.1:18080/");
            listener.Start();
            // The server runs in the background so ServeImages returns before any image is
            // fetched.
            Task.Run(() =>
            {
                // Serves exactly as many requests as there are images, then stops listening. A
                // path that is not a key throws in this task, and further fetches find no
                // listener.
                for (int served = 0; served < images.Count; served++)
                {
                    var context = listener.GetContext();
                    var image = images[context.Request.Url.AbsolutePath];
                    context.Response.ContentType = "image/png";
                    context.Response.ContentLength64 = image.Length;
                    context.Response.OutputStream.Write(image);
                    context.Response.Close();
                }
                listener.Stop();
            });
            return "http://127.0.0.1:18080/";
        }

        [Fact]
        public void Product_page_saves_brand_product_and_thumbnail()
        {
            string images = ServeImages();
            string json = "{\"EDI_KEY\":\"" + Key + "\",\"YN_LASTSEND\":\"Y\",\"DATA_LIST\":[{\"CD_PRODUCT\":\"P300\",\"CD_PRODUCTMAIN\":\"P3\",\"NM_PRODUCT\":\"모자\",\"CD_BRAND\":\"B1\",\"NM_BRAND\":\"브랜드\","
                + "\"PR_TAG\":1000.5,\"CD_COMPANYIP\":\"V01\",\"NM_IMAGEURL\":\"" + images + "item.png\"},"
                + "{\"CD_PRODUCT\":\"P301\",\"NM_PRODUCT\":\"nullable cap\",\"CD_BRAND\":\"B1\",\"NM_BRAND\":\"브랜드\",\"PR_TAG\":null,\"PR_NORMAL\":900,\"NM_IMAGEURL\":\"" + images + "palette.png\"}]}";
            string reply = program.PostJson("BraneFen/Product.aspx", json);
            // Passing the reply as the message shows the actual text if the page answers
            // differently.
            Assert.True(reply == "{\"YN_RESULT\":\"Y\",\"RESULT_LIST\":[]}", reply);

            var product = program.Rows("SELECT P.NM_PRODUCT, P.PR_TAG, B.NM_BRAND, D.CD_BARCODE, D.CD_FLOCATION FROM T_PRODUCT P INNER JOIN T_BRAND B ON B.CD_CONTRACT = P.CD_CONTRACT AND B.CD_BRAND = P.CD_BRAND INNER JOIN T_PRODUCTDETAIL D ON D.CD_CONTRACT = P.CD_CONTRACT AND D.CD_PRODUCT = P.CD_PRODUCT WHERE P.CD_CONTRACT = 100 AND P.CD_PRODUCT = 'P300'").Single();
            // The detail row gets the product code P300 as its barcode and location "00-00-00-00".
            Assert.Equal(("모자", 1000.5, "브랜드", "P300", "00-00-00-00"), (product["NM_PRODUCT"], Convert.ToDouble(product["PR_TAG"]), product["NM_BRAND"], product["CD_BARCODE"], product["CD_FLOCATION"]));
            // Brand B1 is linked to warehouse WH001 under contract 100.
            Assert.Single(program.Rows("SELECT * FROM T_WAREHOUSEBRAND WHERE CD_CONTRACT = 100 AND CD_BRAND = 'B1' AND CD_WAREHOUSEP = 'WH001'"));
            // A name with the letters null in it is kept, and a null price is taken as none.
            var second = program.Rows("SELECT NM_PRODUCT, PR_TAG, PR_NORMAL FROM T_PRODUCT WHERE CD_CONTRACT = 100 AND CD_PRODUCT = 'P301'").Single();
            Assert.Equal(("nullable cap", 0.0, 900.0), (second["NM_PRODUCT"], Convert.ToDouble(second["PR_TAG"]), Convert.ToDouble(second["PR_NORMAL"])));

            // Each stored image, the palette one too, is a JPEG scaled to 100 pixels on its longer side.
            foreach (string code in new[] { "P300", "P301" })
            {
                var image = (byte[])program.Rows("SELECT IM_IMAGE FROM T_PRODUCTIMAGE WHERE CD_CONTRACT = 100 AND CD_PRODUCT = @code AND CD_COLOR = 'NONE'", ("@code", code)).Single()["IM_IMAGE"];
                // FF D8 is the JPEG start-of-image marker.
                Assert.Equal(new byte[] { 0xFF, 0xD8 }, image.Take(2));
                // Looks for the FF C0 start-of-frame marker after the start-of-image bytes.
                int sof = Enumerable.Range(2, image.Length - 9).First(i => image[i] == 0xFF && image[i + 1] == 0xC0);
                // After the marker come two length bytes and one precision byte, then height and
                // width as big-endian pairs. A 240 by 120 source scaled to 100 on its longer side
                // gives width 100 and height 50.
                Assert.Equal((50, 100), ((image[sof + 5] << 8) | image[sof + 6], (image[sof + 7] << 8) | image[sof + 8]));
            }
        }

        [Fact]
        public void SalesIP_page_gives_the_inbound_lines_of_each_order()
        {
            // Two payment numbers are sent, but only PAY-9 has inbound lines, so RESULT_LIST holds
            // one entry and the log counts 2 records with 1 failure.
            string reply = program.PostJson("BraneFen/SalesIP.aspx", "{\"EDI_KEY\":\"" + Key + "\",\"PAY_SN\":[\"PAY-9\",\"NO-SUCH\"]}");
            var result = JsonDocument.Parse(reply).RootElement.GetProperty("RESULT_LIST").EnumerateArray().Single();
            Assert.Equal("PAY-9", result.GetProperty("PAY_SN").GetString());
            // Both lines belong to purchase order PO-9 with ordered quantity 30, received as 20
            // and 5.
            Assert.Equal(new[] { "PO-9 V01 첫공급 P1 30 20", "PO-9 V01 첫공급 P1 30 5" }, result.GetProperty("IP_LIST").EnumerateArray().Select(i =>
                string.Join(" ", new[] { "ORDER_ID", "CD_COMPANYIP", "NM_COMPANYIP", "CD_PRODUCTMAIN", "NO_QTY", "NO_IPQTY" }.Select(f => i.GetProperty(f).GetString()))));
            Assert.Equal((2L, 1L), (Log(reply)["NO_COUNT"], Log(reply)["NO_FAIL"]));
        }

        [Fact]
        public void ProductBarcode_page_gives_a_barcode_for_each_product()
        {
            string reply = program.PostJson("BraneFen/ProductBarcode.aspx", "{\"EDI_KEY\":\"" + Key + "\",\"DATA_LIST\":[{\"CD_PRODUCT\":\"P200\"},{\"CD_PRODUCT\":\"NO-SUCH\"}]}");
            // An unknown product still appears, with an empty barcode, and counts as one failure
            // in the log.
            Assert.Equal("{\"RESULT_LIST\":[{\"CD_PRODUCT\":\"P200\",\"CD_BARCODE\":\"8800000000035\"},{\"CD_PRODUCT\":\"NO-SUCH\",\"CD_BARCODE\":\"\"}]}", reply);
            Assert.Equal((2L, 1L), (Log(reply)["NO_COUNT"], Log(reply)["NO_FAIL"]));
        }

        [Fact]
        public void Stock_page_sums_the_normal_stock_of_the_listed_brands()
        {
            // The stock page takes a form post rather than JSON, and its log row is under contract
            // 300.
            string all = program.Post("Alritec/Stock.aspx", "application/x-www-form-urlencoded", "EDI_KEY=EDI_KEY_PLACEHOLDER");
            Assert.Equal("{\"RESULT_LIST\":[{\"CD_PRODUCT\":\"BS-1\",\"CD_COLOR\":\"BK\",\"CD_SIZE\":\"95\",\"CD_BARCODE\":\"BS1BK95\",\"NO_AVQTY\":\"12\"},{\"CD_PRODUCT\":\"AR-1\",\"CD_COLOR\":\"WH\",\"CD_SIZE\":\"100\",\"CD_BARCODE\":\"AR1WH100\",\"NO_AVQTY\":\"3\"}]}", all);
            Assert.Equal(300L, Log(all)["CD_CONTRACT"]);

            // CD_YEAR=2023 narrows the list to AR-1.
            string year = program.Post("Alritec/Stock.aspx", "application/x-www-form-urlencoded", "EDI_KEY=EDI_KEY_PLACEHOLDER&CD_YEAR=2023");
            Assert.Contains("\"AR-1\"", year);
            Assert.DoesNotContain("\"BS-1\"", year);
        }

        [Fact]
        public void Refusals_come_back_in_the_reply()
        {
            // An unknown EDI key: the pages mark every record failed, the SOAP call faults.
            string page = program.PostJson("BraneFen/Invoice.aspx", "{\"EDI_KEY\":\"WRONG\",\"YN_LASTSEND\":\"N\",\"DATA_LIST\":[{\"NO_PAY\":\"ORD-1\",\"NO_INVOICE\":\"X\"}]}");
            // With YN_LASTSEND "N" the refusal comes back as a failure count covering the one
            // record sent.
            Assert.Equal("{\"YN_RESULT\":\"N\",\"NO_FAILCOUNT\":\"1\"}", page);
            var fault = program.Soap("OpenAPI.asmx", ReadTests.Api, "Set_CancelOrderBySalesKeyNumber", ReadTests.ApiHeader("WRONG"), ("cancelorder", Record("cancelorder", ("key_SalesKeyNumber", "S0001"))));
            // The SOAP fault's faultstring element has no namespace and names the header as the
            // problem.
            Assert.Contains("Header Information", fault.Element("faultstring").Value);
            // The stock page answers a wrong key with plain error text instead of JSON.
            Assert.Equal("ERROR : EDI_KEY 를 확인바랍니다.", program.Post("Alritec/Stock.aspx", "application/x-www-form-urlencoded", "EDI_KEY=OTHER"));

            // A record that a procedure refuses: the last batch lists only the failed records.
            string invoice = program.PostJson("BraneFen/Invoice.aspx", "{\"EDI_KEY\":\"" + Key + "\",\"YN_LASTSEND\":\"Y\",\"DATA_LIST\":[{\"NO_PAY\":\"ORD-1\",\"NO_INVOICE\":\"A\"},{\"NO_PAY\":\"NO-SUCH\",\"NO_INVOICE\":\"B\"}]}");
            // ORD-1 is saved and only NO-SUCH is listed, with its own YN_RESULT and error text, so
            // the log counts 2 records and 1 failure.
            Assert.Equal("{\"YN_RESULT\":\"N\",\"RESULT_LIST\":[{\"NO_PAY\":\"NO-SUCH\",\"NO_INVOICE\":\"B\",\"YN_RESULT\":\"N\",\"NM_ERROR\":\"주문정보가 없습니다 (NO-SUCH)\"}]}", invoice);
            Assert.Equal((2L, 1L), (Log(invoice)["NO_COUNT"], Log(invoice)["NO_FAIL"]));
            // Empty strings are still sent as empty elements, so only the unknown product code is
            // refused, and the message goes into ret_ReturnValue.
            var unknownProduct = Order("WEB-5", "Lee", "P999", "", "", "", 1);
            Assert.StartsWith("상품정보가 없습니다 (P999)", Field(unknownProduct, "ret_ReturnValue"));
            // The cancel reply has a single line whose ReturnMessage carries the refusal.
            var unknownKey = Call("Set_CancelOrderBySalesKeyNumber", Record("cancelorder", ("key_SalesKeyNumber", "NO-SUCH")));
            Assert.StartsWith("주문정보가 없습니다 (NO-SUCH)", unknownKey.Elements().Single().Element(Api + "ReturnMessage").Value);

            // A missing required field.
            Assert.Equal("nec_ReceiverName", Field(Order("WEB-6", null, "P100", "RED", "M", "8800000000011", 1), "ret_ReturnValue"));
            // A missing required field comes back as the field's name: OpenAPI puts it in
            // ret_ReturnValue, and RalmeTro reports Fail(item:field) for the missing
            // ShipToTelephone.
            var import = program.Soap("RalmeTro/IncomingOrders/IncomingOrders.asmx", ReadTests.RalmeTro, "OrderImport", ReadTests.AuthHeader("secret!1"), ("Orders", new XElement("Orders", RalmeTroOrder("RT-NEW-2", null, ("RT-1", 1)))));
            Assert.Equal("RT-NEW-2:Fail(RT-1:ShipToTelephone)/", import.Value);
        }
    }
}
