// Stands in for the Obtetix server: an in-memory implementation of the REST routes and socket events
// that the Windows client's ApiClient and RealtimeClient call.
await ObtetixServer.ServerApp.Build(args).RunAsync();
