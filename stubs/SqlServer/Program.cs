using SqlServer;

var port = args.Length > 0 ? int.Parse(args[0]) : 1433;
var databaseFile = Path.GetFullPath(args.Length > 1 ? args[1] : "obverel-site.db");
using var server = new TdsServer(port, databaseFile);
Console.WriteLine($"SQL Server stand-in on 127.0.0.1,{server.Port}, database {databaseFile}; Ctrl+C stops it.");
await Task.Delay(Timeout.Infinite);
