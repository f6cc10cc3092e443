using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalriRex.Mcp.Local;

/// <summary>
/// Configuración que <c>configurar.cmd</c> le pide a la usuaria, guardada en su perfil de Windows.
/// Las credenciales (API key, contraseña de la FIEL y contraseñas por RFC) van cifradas con DPAPI
/// en modo usuario: solo ella, en ese equipo, puede volver a leerlas; el archivo de texto no guarda
/// ni una letra del secreto.
/// </summary>
public sealed class AlmacenConfiguracion
{
    /// <summary>
    /// The prefix marks a value as encrypted. On reading, a value without it is never returned as
    /// plain text; it is reported in Problema instead.
    /// </summary>
    private const string Prefijo = "dpapi:";

    public static string RutaPorDefecto { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        AmbienteCompilado.CarpetaConfiguracion, "config.json");

    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly Lock _candado = new();
    private string ruta;
    private IProtectorSecretos protector;
    /// <summary>
    /// The cache holds the file's last write time in UTC, its length, the parsed result and the
    /// problem text. A rewrite that keeps both the same time and the same size is not detected.
    /// </summary>
    private (DateTime Fecha, long Tamano, ConfiguracionGuardada Config, string? Problema)? _cache;

    public AlmacenConfiguracion(string ruta, IProtectorSecretos protector)
    {
        this.ruta = ruta;
        this.protector = protector;
    }

    public static AlmacenConfiguracion PorDefecto() =>
        new(RutaPorDefecto, new ProtectorDpapi());

    public string Ruta => ruta;

    public bool PuedeGuardarSecretos => protector.Disponible;

    /// <summary>
    /// Problema del último <see cref="Leer"/>, o <c>null</c> si se leyó bien. Leer no lanza por un
    /// archivo corrupto (devuelve null) para no tumbar el servidor; quien quiera decirle a la usuaria
    /// que vuelva a correr <c>configurar.cmd</c> mira aquí.
    /// </summary>
    public string? Problema { get { lock (_candado) { return _cache?.Problema; } } }

    /// <summary>
    /// Lo guardado, o <c>null</c> si no hay nada o si no se pudo leer (ver <see cref="Problema"/>).
    /// </summary>
    public ConfiguracionGuardada? Leer()
    {
        // The file is checked outside the lock. A missing file also clears the cache, so Problema
        // goes back to null.
        FileInfo archivo = new(ruta);
        if (!archivo.Exists)
        {
            lock (_candado) _cache = null;
            return null;
        }

        // Lo leído se reutiliza mientras sea el mismo archivo; un guardar nuevo de configurar.cmd
        // cambia fecha y tamaño y recarga solo.
        lock (_candado)
        {
            if (_cache is { } guardado && guardado.Fecha == archivo.LastWriteTimeUtc
                                       && guardado.Tamano == archivo.Length)
                return guardado.Config;

            (ConfiguracionGuardada? config, string? problema) = LeerArchivo();
            // Failed reads are cached too, so Problema keeps its message until the file changes.
            _cache = (archivo.LastWriteTimeUtc, archivo.Length, config, problema);
            return config;
        }
    }

    /// <summary>Cifra los secretos y reemplaza el archivo de un paso.</summary>
    public void Guardar(ConfiguracionGuardada config)
    {
        ArchivoConfig archivo = new()
        {
            Version = 1,
            ApiKey = Cifrar(config.ApiKey),
            FielDir = Vacio(config.FielDir),
            FielPassword = Cifrar(config.FielPassword),
            OutputDir = Vacio(config.OutputDir),
            FielPasswords = config.FielPasswords is { Count: > 0 } porRfc
                ? porRfc.Where(p => !string.IsNullOrEmpty(p.Value))
                        .ToDictionary(p => p.Key.Trim().ToUpperInvariant(), p => Cifrar(p.Value)!,
                                      StringComparer.Ordinal)
                : null,
            EnviarPdfAlModelo = config.EnviarPdfAlModelo ? true : null,
        };
        // Con diccionario vacío desaparece en lugar de dejar "fielPasswords": {}.
        if (archivo.FielPasswords is { Count: 0 }) archivo.FielPasswords = null;

        // This needs ruta to include a folder part.
        Directory.CreateDirectory(Path.GetDirectoryName(ruta)!);
        // Se escribe aparte y se reemplaza de un paso, para que nadie lea el archivo a medias.
        string temporal = ruta + ".tmp";
        File.WriteAllText(temporal, JsonSerializer.Serialize(archivo, Json), new UTF8Encoding(false));
        File.Move(temporal, ruta, true);
        // The cache is dropped so the next Leer parses the file again, even if the time and size
        // happen to match.
        lock (_candado) _cache = null;
    }

    private (ConfiguracionGuardada?, string?) LeerArchivo()
    {
        ArchivoConfig? archivo;
        try
        {
            string texto = File.ReadAllText(ruta);
            // A blank or whitespace-only file counts as "nothing saved" and is not a problem.
            if (string.IsNullOrWhiteSpace(texto)) return (null, null);
            archivo = JsonSerializer.Deserialize<ArchivoConfig>(texto, Json);
        }
        // Si no se pudo leer, NO se debe perder en silencio: la usuaria tiene que saberlo y
        // volver a configurar
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        { return (null, $"no se pudo leer {ruta} ({ex.GetType().Name}); vuelve a configurar RalriRex"); }

        // Deserialize returns null when the file holds the JSON literal null.
        if (archivo is null) return (null, ruta + " está vacío; vuelve a configurar RalriRex");

        string? problema = null;   // la PRIMERA cosa que falló, no la última

        string? Descifrar(string? valor, string campo)
        {
            if (string.IsNullOrEmpty(valor)) return null;
            if (!valor.StartsWith(Prefijo, StringComparison.Ordinal) || !protector.Disponible)
            {
                problema ??= campo + " guardada en un formato que este equipo no puede leer; vuelve a configurar RalriRex";
                return null;
            }
            try { return protector.Desproteger(valor[Prefijo.Length..]); }
            catch (CryptographicException)
            {
                problema ??= campo + " guardada no se pudo descifrar (se guardó con otro usuario de Windows u otro equipo); vuelve a configurar RalriRex";
                return null;
            }
        }

        Dictionary<string, string>? fielPasswords = null;
        // An RFC whose password cannot be decrypted is dropped; the other RFCs are kept.
        foreach ((string rfc, string cifrada) in archivo.FielPasswords ?? [])
        {
            if (Descifrar(cifrada, $"la contraseña de la e.firma de {rfc}") is string v)
                (fielPasswords ??= new(StringComparer.Ordinal))[rfc.Trim().ToUpperInvariant()] = v;
        }

        return (new ConfiguracionGuardada(
            Descifrar(archivo.ApiKey, "la API key"),
            Vacio(archivo.FielDir),
            Descifrar(archivo.FielPassword, "la contraseña de la e.firma"),
            Vacio(archivo.OutputDir),
            fielPasswords,
            archivo.EnviarPdfAlModelo ?? false), problema);
    }

    /// <summary>
    /// Empty strings become null, so the field is left out of the file.
    /// </summary>
    private string? Cifrar(string? valor) => string.IsNullOrEmpty(valor) ? null : Prefijo + protector.Proteger(valor);

    private static string? Vacio(string? valor) => string.IsNullOrWhiteSpace(valor) ? null : valor.Trim();

    /// <summary>Forma en disco: los campos opcionales no se escriben cuando están vacíos.</summary>
    private sealed class ArchivoConfig
    {
        public int Version { get; set; }
        public string? ApiKey { get; set; }
        public string? FielDir { get; set; }
        public string? FielPassword { get; set; }
        public string? OutputDir { get; set; }
        public Dictionary<string, string>? FielPasswords { get; set; }
        public bool? EnviarPdfAlModelo { get; set; }
    }
}
