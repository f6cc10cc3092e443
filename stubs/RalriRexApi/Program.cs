// Stand-in for the RalriRex API (the maker's server, which cannot be had here): see ApiSimulada.
RalriRex.Api.Simulada.ApiSimulada.Crear(args).Run();
