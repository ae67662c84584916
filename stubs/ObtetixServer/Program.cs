// Stands in for the Obtetix server: an in-memory implementation of ../shared/API.md for the Windows client.
await ObtetixServer.ServerApp.Build(args).RunAsync();
