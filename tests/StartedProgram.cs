using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// Starts the program once through the repository's start script and calls it over HTTP as a
    /// partner would.
    /// </summary>
    public sealed class StartedProgram : IDisposable
    {
        public static readonly string Root = FindRoot();
        public readonly HttpClient Http = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:8080/"), Timeout = TimeSpan.FromMinutes(2) };
        private readonly Process start;

        public StartedProgram()
        {
            start = Process.Start(new ProcessStartInfo("bash", "start tests/data.sql tests/epost")
            {
                WorkingDirectory = Root,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            });
            start.OutputDataReceived += (s, e) => { };
            start.ErrorDataReceived += (s, e) => { };
            start.BeginOutputReadLine();
            start.BeginErrorReadLine();
            for (DateTime until = DateTime.Now.AddMinutes(2); ; Thread.Sleep(500))
            {
                try
                {
                    // The first page compiles the application; later calls are quick.
                    if (Http.GetStringAsync("test.aspx?CD_CUST=up").Result.Contains("up")) break;
                }
                catch (Exception) when (DateTime.Now < until && !start.HasExited) { }
                catch (Exception) { Dispose(); throw; }
            }
        }

        public void Dispose()
        {
            start.Kill(true);
            start.WaitForExit();
        }

        private static string FindRoot()
        {
            string dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "start"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }

        /// <summary>
        /// Posts a JSON document to a page as its form body: an empty field name and the document
        /// URL-encoded, which Mono's Request.Form.ToString() gives back as the document.
        /// </summary>
        public string PostJson(string path, string json)
        {
            return Post(path, "application/x-www-form-urlencoded", "=" + Uri.EscapeDataString(json));
        }

        /// <summary>Rows of the database that the SQL Server stand-in keeps, read from its SQLite file.</summary>
        public List<Dictionary<string, object>> Rows(string sql, params (string Name, object Value)[] args)
        {
            using var db = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + Path.Combine(Path.GetTempPath(), "sqlserver-14330.db") + ";Mode=ReadOnly");
            db.Open();
            using var command = db.CreateCommand();
            command.CommandText = sql;
            foreach (var (name, value) in args) command.Parameters.AddWithValue(name, value);
            using var reader = command.ExecuteReader();
            var rows = new List<Dictionary<string, object>>();
            while (reader.Read()) rows.Add(Enumerable.Range(0, reader.FieldCount).ToDictionary(reader.GetName, i => reader.GetValue(i)));
            return rows;
        }

        public string Post(string path, string contentType, string body)
        {
            using var content = new StringContent(body, Encoding.UTF8, contentType);
            return Http.PostAsync(path, content).Result.Content.ReadAsStringAsync().Result;
        }

        /// <summary>
        /// Calls a SOAP 1.1 method and gives back the body's first element (the response or the
        /// fault).
        /// </summary>
        public XElement Soap(string path, string ns, string method, string header, params (string Name, object Value)[] args)
        {
            XNamespace s = "http://schemas.xmlsoap.org/soap/envelope/";
            XNamespace n = ns;
            var call = new XElement(n + method, args.Select(a => a.Value is XElement x ? new XElement(n + a.Name, x.Elements()) : new XElement(n + a.Name, a.Value)));
            var envelope = new XElement(s + "Envelope", header == null ? null : new XElement(s + "Header", XElement.Parse(header)), new XElement(s + "Body", call));
            using var content = new StringContent(envelope.ToString(), Encoding.UTF8, "text/xml");
            content.Headers.Add("SOAPAction", "\"" + ns + method + "\"");
            string reply = Http.PostAsync(path, content).Result.Content.ReadAsStringAsync().Result;
            return XDocument.Parse(reply).Root.Element(s + "Body").Elements().First();
        }
    }

    [CollectionDefinition("program")]
    public class ProgramCollection : ICollectionFixture<StartedProgram> { }
}
