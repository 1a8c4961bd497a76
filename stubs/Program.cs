// `dotnet run --project stubs`: the stand-ins on their default ports until Ctrl+C.
using Stubs;

var http = args.Length > 0 ? int.Parse(args[0]) : 5080;
var sql = args.Length > 1 ? int.Parse(args[1]) : 14330;
await using var stubs = await StubServers.StartAsync(http, sql);
Console.WriteLine($"Cyvevio server + 디오니소스 ERP stand-in: {stubs.BaseUrl}");
Console.WriteLine($"SQL Server stand-in (TDS): 127.0.0.1,{stubs.Sql.Port}");
await stubs.WaitForShutdownAsync();
