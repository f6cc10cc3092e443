using Microsoft.AspNetCore.Builder;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using RalriRex.Api.Simulada;

namespace RalriRex.Mcp.Tests;

/// <summary>
/// La API simulada en un puerto de loopback y <c>ralrirex-mcp</c> (net10.0) como proceso, hablado por stdio
/// con el cliente de ModelContextProtocol: como lo corre un asistente.
/// </summary>
public sealed class ServidorFixture : IAsyncLifetime
{
    public const string ApiKey = "clave-prueba";
    private WebApplication? api;

    public Temporal Carpeta { get; } = new();
    public string Url { get; private set; } = "";
    public McpClient Cliente { get; private set; } = null!;
    public string FielDir => Carpeta["efirmas"];
    public string Salida => Carpeta["salida"];

    public async Task InitializeAsync()
    {
        api = await IniciarApiAsync();
        Url = api.Urls.First();
        Efirmas.Crear(FielDir, "GOMA800101AB1", "secreto-1");
        Directory.CreateDirectory(Path.Combine(FielDir, "ZZZZ010101AAA"));
        var casa = Directory.CreateDirectory(Carpeta["casa"]).FullName;
        Cliente = await McpClient.CreateAsync(new StdioClientTransport(new StdioClientTransportOptions
        {
            Command = "dotnet",
            // The server runs from its own build folder: this one shares ASP.NET's framework with the stand-in.
            Arguments = [Path.Combine(AppContext.BaseDirectory.Replace(Path.Combine("tests", "RalriRex.Mcp.Tests"), "RalriRex.Mcp.Local"), "ralrirex-mcp.dll")],
            EnvironmentVariables = new Dictionary<string, string?>
            {
                ["RALRIREX_API_URL"] = Url,
                ["RALRIREX_API_KEY"] = ApiKey,
                ["RALRIREX_FIEL_DIR"] = FielDir,
                ["RALRIREX_FIEL_PASSWORD_GOMA800101AB1"] = "secreto-1",
                ["RALRIREX_OUTPUT_DIR"] = Salida,
                // The saved configuration and the daily log live under the user's profile.
                ["HOME"] = casa,
                ["XDG_CONFIG_HOME"] = casa,
                ["XDG_DATA_HOME"] = casa,
            },
        }));
    }

    /// <summary>La API simulada con sus datos, en un puerto libre de 127.0.0.1.</summary>
    public static async Task<WebApplication> IniciarApiAsync()
    {
        var app = ApiSimulada.Crear(["--urls", "http://127.0.0.1:0", "--ClavesApi=" + ApiKey, "--Logging:LogLevel:Default=Warning"]);
        await app.StartAsync();
        return app;
    }

    /// <summary>Llama una herramienta y devuelve si fue error y su texto.</summary>
    public async Task<(bool Error, string Texto)> LlamarAsync(string herramienta, Dictionary<string, object?> argumentos)
    {
        var resultado = await Cliente.CallToolAsync(herramienta, argumentos);
        return (resultado.IsError == true, string.Join("\n", resultado.Content.OfType<TextContentBlock>().Select(t => t.Text)));
    }

    public string Registro() => string.Join("\n", Directory.GetFiles(Carpeta["casa/RalriRex/logs"]).Select(File.ReadAllText));

    public async Task DisposeAsync()
    {
        await Cliente.DisposeAsync();
        await api!.DisposeAsync();
        Carpeta.Dispose();
    }
}
