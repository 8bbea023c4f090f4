// Stand-in for a Virtualmin server (see VirtualminStandIn): start it with
// dotnet run --project stubs/Virtualmin -- --urls http://127.0.0.1:10000
Virtualmin.StandIn.VirtualminStandIn.Build(args).Run();
