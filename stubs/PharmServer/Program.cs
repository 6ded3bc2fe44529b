// Stands in for the shop's server, which cannot be had here: a small in-memory replacement
// that answers the calls the till makes through PharmClient (src/Api/PharmClient.cs).
// Start it with: dotnet run --project stubs/PharmServer -- --urls http://127.0.0.1:5080

PharmServer.Stub.Build(args).Run();
