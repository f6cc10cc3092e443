using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using RalriRex.Mcp.Core;
using RalriRex.Mcp.Local;

// El servidor MCP de RalriRex sobre stdio; con --configurar, la configuración de este equipo.
var almacen = AlmacenConfiguracion.PorDefecto();
var entorno = Entorno.ProcesoYArchivo(almacen);
var lectura = LocalSettings.Leer(entorno.Leer);
var settings = lectura.Settings;

if (args.Contains("--configurar"))
{
#if WINDOWS
    return RalriRex.Mcp.Local.Ventana.AppConfiguracion.Ejecutar(almacen, settings.ApiBaseUrl, AmbienteCompilado.WebUrl);
#else
    return await Configurador.EjecutarEnConsolaAsync(almacen, settings.ApiBaseUrl);
#endif
}

var builder = Host.CreateApplicationBuilder(args);
// stdout carries the protocol: the log goes only to the daily file.
builder.Logging.ClearProviders();
builder.Logging.AddProvider(new RegistroArchivo(RegistroArchivo.CarpetaPorDefecto));

builder.Services.AddSingleton(settings);
builder.Services.AddSingleton(entorno);
builder.Services.AddSingleton(almacen);
builder.Services.AddSingleton(TimeProvider.System);
builder.Services.AddSingleton<IVentanaConfiguracion, VentanaConfiguracion>();
// One of each for the whole process: the SDK creates ConstanciaTools per call, and the SAT session
// of a search must still be there for the download that follows it.
builder.Services.AddSingleton<LlaveCifradoCache>();
builder.Services.AddSingleton<SesionesFacturas>();
builder.Services.AddSingleton(servicios =>
{
    var proveedor = new ProveedorTokenDinamico(() => LocalSettings.LeerCredencial(entorno.Leer).Credencial, () =>
    {
        HttpClient cliente = new();
        ClienteRalriRex.Configurar(cliente, settings.ApiBaseUrl, TimeSpan.FromSeconds(30));
        return cliente;
    }, TimeProvider.System);
    HttpClient http = new(new AutenticacionRalriRexHandler(proveedor)
    {
        InnerHandler = new RegistroPeticionesHandler(servicios.GetRequiredService<ILogger<RegistroPeticionesHandler>>())
        {
            InnerHandler = new HttpClientHandler(),
        },
    });
    // The SAT can take several minutes with declarations and invoices.
    ClienteRalriRex.Configurar(http, settings.ApiBaseUrl, TimeSpan.FromMinutes(10));
    return new RalriRexApiClient(http, TimeProvider.System);
});

builder.Services.AddMcpServer()
    .WithStdioServerTransport()
    .WithTools<ConstanciaTools>();

var app = builder.Build();
if (lectura.Advertencia is { } advertencia)
    app.Services.GetRequiredService<ILogger<ConstanciaTools>>().LogWarning("{Advertencia}", advertencia);
await app.RunAsync();
return 0;
