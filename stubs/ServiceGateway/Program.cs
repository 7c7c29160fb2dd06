// Starts the service gateway stand-in: dotnet run --project stubs/ServiceGateway -- [port]
using ServiceGateway;

using var server = new GatewayServer(args.Length > 0 ? int.Parse(args[0]) : 0);
Console.WriteLine("Service gateway stand-in listening on " + server.Url);
Thread.Sleep(Timeout.Infinite);
