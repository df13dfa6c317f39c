// SQL Server stand-in for the mailing back end (not SQL Server): a small TDS 7.4 listener on
// 127.0.0.1:14330 that runs what it receives on the local PostgreSQL, one database per Initial Catalog.
// Usage: SqlServerStandIn [schema.sql]; STANDIN_PG names the PostgreSQL server, STANDIN_PORT the port.
using System.Net;
using System.Net.Sockets;
using SqlServerStandIn;

var pg = Environment.GetEnvironmentVariable("STANDIN_PG") ?? "Host=127.0.0.1;Port=54329;Username=postgres";
var port = int.Parse(Environment.GetEnvironmentVariable("STANDIN_PORT") ?? "14330");
var schema = args.Length > 0 ? File.ReadAllText(args[0]) : null;
var catalogs = new Catalogs(pg);
foreach (var db in new[] { "maildb", "monitoring" })
    catalogs.Ensure(db, schema);
var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{port}");
while (true)
{
    var client = listener.AcceptTcpClient();
    new Thread(() => new Session(client, catalogs).Run()) { IsBackground = true }.Start();
}
