// Stand-in for SQL Server, which cannot be had on these machines: a plain TDS server on
// 127.0.0.1 that keeps its data in SQLite and reads T-SQL with ScriptDom (see Engine.cs), for
// the project's own SQL and db/schema.sql only. It is not the real product.
//
//   dotnet SqlServer.dll PORT [script.sql ...]   runs the scripts in order, then listens on PORT.
using System.Net;
using System.Net.Sockets;
using System.Text;
using SqlServer;

Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
int port = int.Parse(args[0]);
string database = Path.Combine(Path.GetTempPath(), "sqlserver-" + port + ".db");
foreach (var file in new[] { database, database + "-wal", database + "-shm" }) File.Delete(file);

using (var boot = new Session(database))
{
    boot.Execute("PRAGMA journal_mode=WAL", null);
    foreach (var script in args.Skip(1))
    {
        foreach (var result in boot.RunBatch(File.ReadAllText(script), new Dictionary<string, Variable>(StringComparer.OrdinalIgnoreCase)))
        {
            if (result is SqlError e && e.Severity > 10)
            {
                Console.Error.WriteLine(script + ": " + e.Message);
                return 1;
            }
        }
    }
}

var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + port);
while (true)
{
    var client = listener.AcceptTcpClient();
    new Thread(() => new Tds(client, database).Serve()) { IsBackground = true }.Start();
}
