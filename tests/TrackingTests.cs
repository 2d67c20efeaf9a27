/*
 * These tests request the Valnetia/post.aspx page from the shared started program, either by query
 * string or by posting its search form, and then scrape the returned HTML with regular
 * expressions. Label and Grid turn spans and table rows into plain strings, so each test can
 * compare them with expected values. AssertTrace holds the one expected trace, and both lookups of
 * tracking number 6070001112233 reuse it.
 */
using System.Net;
using System.Text.RegularExpressions;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>Valnetia/post.aspx: releases from the database, the trace from the ePost stand-in.</summary>
    [Collection("program")]
    public class TrackingTests
    {
        private readonly StartedProgram program;

        public TrackingTests(StartedProgram program) { this.program = program; }

        /// <summary>
        /// Returns the decoded text of the first span with this id. When no span matches,
        /// Groups[1].Value is empty, so the result is "", and the tests rely on that to assert a
        /// blank label.
        /// </summary>
        private static string Label(string page, string id)
        {
            return WebUtility.HtmlDecode(Regex.Match(page, "<span id=\"" + id + "\">(.*?)</span>").Groups[1].Value);
        }

        /// <summary>The rows of a grid, each as its cells joined by '|'.</summary>
        private static string[] Grid(string page, string id)
        {
            // Singleline lets .*? run across line breaks up to the first closing table tag. If no
            // table has the id, Value is "" and the method returns an empty array.
            var table = Regex.Match(page, "<table[^>]*id=\"" + id + "\".*?</table>", RegexOptions.Singleline).Value;
            // Skip(1) drops the first row as the header. Each cell is decoded and trimmed of
            // non-breaking spaces, so a cell rendered as &nbsp; becomes "", as in the receipt row
            // that ends in "|".
            return Regex.Matches(table, "<tr>(.*?)</tr>", RegexOptions.Singleline).Cast<Match>().Skip(1)
                .Select(r => string.Join("|", Regex.Matches(r.Groups[1].Value, "<td>(.*?)</td>").Cast<Match>().Select(c => WebUtility.HtmlDecode(c.Groups[1].Value).Trim('\u00a0')))).ToArray();
        }

        private static void AssertTrace(string page)
        {
            Assert.Equal(("홍길동 (발네티아)", "6070001112233", "등기소포"), (Label(page, "txtrecevnm"), Label(page, "txtregino"), Label(page, "txtmailtypenm")));
            Assert.Equal(new[]
            {
                "2024.03.03 18:10|서울중앙우체국|접수|",
                "2024.03.05 08:30|부산우체국|배달준비|집배원 : 김집배",
                "2024.03.05 14:20|부산우체국|배달완료|수령인 : 홍길동 (본인)",
            }, Grid(page, "grditemlist"));
        }

        [Fact]
        public void An_order_with_one_release_shows_the_release_and_its_trace()
        {
            string page = program.Http.GetStringAsync("Valnetia/post.aspx?t=VAL-1").Result;
            Assert.Equal(new[] { "20240303|100065|VAL-1|6070001112233" }, Grid(page, "grdRelease"));
            AssertTrace(page);
        }

        [Fact]
        public void A_keyword_with_several_releases_shows_them_without_a_trace()
        {
            string page = program.Http.GetStringAsync("Valnetia/post.aspx?t=VAL-2").Result;
            Assert.Equal(new[] { "20240305|100065|VAL-2|6070001112257", "20240304|100065|VAL-2|6070001112240" }, Grid(page, "grdRelease"));
            // With two releases no single number is picked, so the trace labels stay empty and the
            // trace grid has no rows.
            Assert.Equal("", Label(page, "txtregino"));
            Assert.Empty(Grid(page, "grditemlist"));
        }

        [Fact]
        public void A_number_known_nowhere_shows_the_failed_lookup()
        {
            string page = program.Http.GetStringAsync("Valnetia/post.aspx?t=6079999999999").Result;
            Assert.Empty(Grid(page, "grdRelease"));
            Assert.Equal(("", ""), (Label(page, "txtrecevnm"), Label(page, "txtregino")));
            // Neither the releases nor the tracking lookup know this number, so the error label
            // carries the 404 status text of the failed request.
            Assert.Contains("(404) Not Found", Label(page, "lblError"));
        }

        [Fact]
        public void The_search_button_looks_up_a_tracking_number()
        {
            string empty = program.Http.GetStringAsync("Valnetia/post.aspx").Result;
            // Copies the hidden WebForms fields, whose names start with two underscores, from the
            // empty page so the postback carries the state the server rendered.
            var form = Regex.Matches(empty, "name=\"(__[A-Z]+)\" id=\"__[A-Z]+\" value=\"([^\"]*)\"").Cast<Match>()
                .ToDictionary(m => m.Groups[1].Value, m => WebUtility.HtmlDecode(m.Groups[2].Value));
            form["txtKeyword"] = "6070001112233";
            // Posting the button's name with a value makes the request count as a click of
            // btnSearch.
            form["btnSearch"] = "조회";
            string page = program.Http.PostAsync("Valnetia/post.aspx", new FormUrlEncodedContent(form)).Result.Content.ReadAsStringAsync().Result;
            Assert.Equal(new[] { "20240303|100065|VAL-1|6070001112233" }, Grid(page, "grdRelease"));
            AssertTrace(page);
        }
    }
}
