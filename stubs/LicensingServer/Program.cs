using LicensingServer;

var port = args.Length > 0 ? int.Parse(args[0]) : 5080;
using var server = new RefusingLicensingServer(port);
Console.WriteLine($"Licensing server stand-in (always refuses) on http://127.0.0.1:{port}; Ctrl+C stops it.");
await Task.Delay(Timeout.Infinite);
