/*
 * Checks the jobs that touch no database by calling the running program over HTTP. The checks use
 * SOAP HelloWorld on two services, a GET of test.aspx, and JSON page-method posts. Page-method
 * replies are unwrapped from their "d" property, and several of them hold JSON text that is parsed
 * a second time. Every test gets the same StartedProgram through the "program" collection, so the
 * program is started once and these tests run one after another with the other tests of that
 * collection.
 */
using System.Text.Json;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>The jobs that need no database: the HelloWorld services and the test page methods.</summary>
    [Collection("program")]
    public class HostTests
    {
        /// <summary>
        /// Shared fixture, injected by xUnit from the "program" collection; not owned here, so it
        /// is never disposed by this class.
        /// </summary>
        private readonly StartedProgram program;

        public HostTests(StartedProgram program) { this.program = program; }

        /// <summary>
        /// Posts the JSON as application/json, parses the reply and returns the string under "d";
        /// throws if "d" is missing or not a string.
        /// </summary>
        private string PageMethod(string path, string json)
        {
            return JsonDocument.Parse(program.Post(path, "application/json", json)).RootElement.GetProperty("d").GetString();
        }

        [Theory]
        [InlineData("Ssomething/Front/Front.asmx", "http://openapi.empsystem.example/Ssomething/Front/")]
        [InlineData("Ssomething/MIVOTO/MIVOTO.asmx", "http://openapi.empsystem.example/Ssomething/MIVOTO/")]
        public void HelloWorld_answers_over_soap(string path, string ns)
        {
            // A null header makes Soap send an envelope with no Header element; the reply is the
            // body's first element and Value joins all its text.
            var reply = program.Soap(path, ns, "HelloWorld", null);
            Assert.Equal("Hello World", reply.Value);
        }

        [Fact]
        public void TestPage_echoes_the_customer_code()
        {
            // The query value C%26042 decodes to C&042, and the page is expected to answer with
            // the ampersand written as &amp; after the label.
            Assert.Equal("CD_CUST1 : C&amp;042", program.Http.GetStringAsync("test.aspx?CD_CUST=C%26042").Result);
        }

        [Fact]
        public void Receive_gives_the_third_record_name_if_there_is_one()
        {
            string list = "[{\"NM_COMPANYIP\":\"one\"},{\"NM_COMPANYIP\":\"two\"},{\"NM_COMPANYIP\":\"three\"}]";
            // With three records the reply is the third NM_COMPANYIP; with a single record it is
            // an empty string, not an error.
            Assert.Equal("three", PageMethod("test.aspx/Receive", "{\"CD_CUST\":\"C\",\"CD_USER\":\"U\",\"CD_PWD\":\"P\",\"DATA_LIST\":" + list + "}"));
            Assert.Equal("", PageMethod("test.aspx/Receive", "{\"CD_CUST\":\"C\",\"CD_USER\":\"U\",\"CD_PWD\":\"P\",\"DATA_LIST\":[{\"NM_COMPANYIP\":\"one\"}]}"));
        }

        [Fact]
        public void Receive2_answers_every_record()
        {
            string list = "[{\"CD_COMPANYIP\":\"A1\",\"NM_COMPANYIP\":\"Alpha\"},{\"CD_COMPANYIP\":\"B2\",\"NM_COMPANYIP\":\"Beta\"}]";
            // The "d" string is itself a JSON document, so it is parsed again to reach
            // RESULT_LIST.
            var results = JsonDocument.Parse(PageMethod("test.aspx/Receive2", "{\"CD_CUST\":\"C\",\"CD_USER\":\"U\",\"CD_PWD\":\"P\",\"DATA_LIST\":" + list + "}")).RootElement.GetProperty("RESULT_LIST");
            Assert.Equal(2, results.GetArrayLength());
            Assert.Equal("B2", results[1].GetProperty("CD_COMPANYIP").GetString());
            Assert.Equal("yes", results[1].GetProperty("NM_RESULT").GetString());
            // The second record (index 1) is expected to carry NM_RESULT "yes" and NM_ERROR
            // "오키_1".
            Assert.Equal("오키_1", results[1].GetProperty("NM_ERROR").GetString());
        }

        [Fact]
        public void ReceiveTest_answers_with_the_key()
        {
            var reply = JsonDocument.Parse(PageMethod("test.aspx/ReceiveTest", "{\"EDI_KEY\":\"KEY-7\"}")).RootElement;
            // The EDI_KEY sent comes back unchanged, alongside YN_RESULT "N".
            Assert.Equal("KEY-7", reply.GetProperty("EDI_KEY").GetString());
            Assert.Equal("N", reply.GetProperty("YN_RESULT").GetString());
        }

        [Fact]
        public void Companyip_Receive_echoes_every_record_as_done()
        {
            // EDI_KEY is just "any" here, and the reply is still expected to list every record.
            string json = "{\"EDI_KEY\":\"any\",\"DATA_LIST\":[{\"CD_COMPANYIP\":\"A1\",\"NM_COMPANYIP\":\"Alpha\"},{\"CD_COMPANYIP\":\"B2\",\"NM_COMPANYIP\":\"Beta\"}]}";
            var results = JsonDocument.Parse(PageMethod("BraneFen/Companyip.aspx/Receive", json)).RootElement.GetProperty("RESULT_LIST");
            // The results keep the order of DATA_LIST.
            Assert.Equal(new[] { "A1", "B2" }, results.EnumerateArray().Select(r => r.GetProperty("CD_COMPANYIP").GetString()));
            Assert.All(results.EnumerateArray(), r => Assert.Equal("Y", r.GetProperty("YN_RESULT").GetString()));
        }
    }
}
