// Stand-in for the Korea Post (ePost) trace API, which these machines cannot reach: it answers
// GET ...?regkey=K&target=trace&query=N with the trace of N as the API's XML (a <trace> with its
// fields and an <itemlist> of <item>), made from the record N.json in its data folder. For an
// N it has no record of, it answers 404. It is not the real service.
//
//   dotnet epost.dll PORT DATA_FOLDER
using System.Net;
using System.Text.Json;
using System.Xml.Linq;

int port = int.Parse(args[0]);
string folder = args.Length > 1 ? args[1] : "";
var listener = new HttpListener();
listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
listener.Start();
Console.WriteLine("ePost stand-in listening on 127.0.0.1:" + port);
while (true)
{
    var context = listener.GetContext();
    var query = context.Request.QueryString;
    string record = Path.Combine(folder, Path.GetFileName(query["query"] ?? "") + ".json");
    if (query["target"] != "trace" || string.IsNullOrEmpty(query["regkey"]) || folder == "" || !File.Exists(record))
    {
        context.Response.StatusCode = 404;
        context.Response.Close();
        continue;
    }
    var trace = ToXml("trace", JsonDocument.Parse(File.ReadAllText(record)).RootElement);
    context.Response.ContentType = "text/xml; charset=utf-8";
    using (var writer = new StreamWriter(context.Response.OutputStream)) writer.Write(new XDocument(trace).ToString());
}

// An object becomes an element of its fields; an array (itemlist) one <item> a member.
static XElement ToXml(string name, JsonElement value)
{
    switch (value.ValueKind)
    {
        case JsonValueKind.Object: return new XElement(name, value.EnumerateObject().Select(p => ToXml(p.Name, p.Value)));
        case JsonValueKind.Array: return new XElement(name, value.EnumerateArray().Select(v => ToXml("item", v)));
        default: return new XElement(name, value.ToString());
    }
}
