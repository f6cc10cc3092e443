namespace RalriRex.Mcp.Local;

/// <summary>
/// e.firma guardada en disco.
/// </summary>
/// <remarks>
/// <para>
/// Los archivos se validan antes de leerse: extensión esperada, que existan y que no pasen de 64 KB.
/// </para>
/// <para>
/// Forma canónica (la que escribe la ventana "Configurar RalriRex"): una carpeta por RFC en
/// <c>RALRIREX_FIEL_DIR</c>, con el <c>.pfx</c> (o <c>.cer</c>+<c>.key</c>) y <c>contrasena.txt</c>.
/// <see cref="Resolver(string, string?, string?, string?, string?)"/> la usa cuando el asistente no
/// pasó rutas; cada ruta que llega explícita manda sobre ella.
/// </para>
/// </remarks>
public static class LocalFielStore
{
    /// <summary>
    /// 64 * 1024 = 65536 bytes. A file of exactly 65536 bytes passes, and 65537 is rejected.
    /// </summary>
    private const long MaxBytes = 64 * 1024;

    /// <summary>Nombre del archivo que guarda la contraseña dentro de la carpeta del RFC.</summary>
    private const string ArchivoContrasena = "contrasena.txt";

    /// <summary>
    /// Así se nombra en los avisos hacia dónde cambiar un dato que RalriRex recuerda: así los entiende
    /// quien no sabe qué es una variable de entorno, y no pone una que no sirve.
    /// </summary>
    public const string FuenteConfiguracion = "la configuración de RalriRex (cifrada)";

    /// <summary>
    /// Resuelve la e.firma de <paramref name="rfc"/> con las variables del proceso.
    /// </summary>
    /// <param name="rfc">RFC de la e.firma; nombra su carpeta dentro de <c>RALRIREX_FIEL_DIR</c>.</param>
    /// <param name="rutaCertificado">Ruta al .cer (acompaña a <paramref name="rutaLlave"/>).</param>
    /// <param name="rutaLlave">Ruta al .key (acompaña a <paramref name="rutaCertificado"/>).</param>
    /// <param name="rutaPfx">Ruta al .pfx, si se trae como archivo.</param>
    /// <param name="rutaContrasena">
    /// Ruta al archivo de texto con la contraseña. Si no se da, se toman estas en orden:
    /// <see cref="ArchivoContrasena"/> dentro de la carpeta del RFC, luego
    /// <c>RALRIREX_FIEL_PASSWORD_{rfc}</c>, luego <c>RALRIREX_FIEL_PASSWORD</c>.
    /// </param>
    /// <exception cref="FielLocalException">Falta un archivo, no es válido o no se encuentra la contraseña.</exception>
    public static FielLocal? Resolver(string rfc, string? rutaCertificado, string? rutaLlave, string? rutaPfx, string? rutaContrasena) =>
        Resolver(rfc, rutaCertificado, rutaLlave, rutaPfx, rutaContrasena, Environment.GetEnvironmentVariable);

    /// <summary>Idéntico a <see cref="Resolver(string, string?, string?, string?, string?)"/>, pero lee las variables de <paramref name="env"/>.</summary>
    /// <param name="rfc">RFC de la e.firma; nombra su carpeta dentro de <c>RALRIREX_FIEL_DIR</c>.</param>
    /// <param name="rutaCertificado">Ruta de un .cer; debe ir acompañada de <paramref name="rutaLlave"/>.</param>
    /// <param name="rutaLlave">Ruta de un .key; debe ir acompañada de <paramref name="rutaCertificado"/>.</param>
    /// <param name="rutaPfx">Ruta de un .pfx; puede ir sola o acompañada de la contrasena.</param>
    /// <param name="rutaContrasena">Archivo de texto con la contrasena; la forma canónica deja este dato sin ruta.</param>
    /// <param name="env">Lector de variables del proceso; inyectable para pruebas.</param>
    /// <exception cref="FielLocalException">
    /// Sin .pfx falta el .cer o el .key; hay más de un archivo de una clase en la carpeta; un
    /// archivo no existe, no tiene la extensión esperada o pesa más de 64 KB; no hay contraseña.
    /// </exception>
    public static FielLocal? Resolver(string rfc, string? rutaCertificado, string? rutaLlave, string? rutaPfx, string? rutaContrasena, Func<string, string?> env)
    {
        // Forma canónica: sin rutas, la carpeta del RFC en RALRIREX_FIEL_DIR manda.
        var carpeta = CarpetaDelRfc(rfc, env);
        // The folder supplies files only when no path at all was given; any single explicit path
        // disables it. The folder is still passed on for the password. ArchivosQueUsa throws if
        // the folder holds two files of one kind.
        if (rutaPfx is null && rutaCertificado is null && rutaLlave is null && carpeta is not null)
        {
            (rutaCertificado, rutaLlave, rutaPfx) = ArchivosQueUsa(carpeta);
        }

        // Nothing given and nothing found means no local e.firma. This returns before the password
        // is looked up, so a missing password is not an error here.
        if (rutaPfx is null && rutaCertificado is null && rutaLlave is null)
            return null;

        // A .pfx makes the pair optional; without one, a half pair is an error rather than null.
        if (rutaPfx is null && (rutaCertificado is null || rutaLlave is null))
            throw new FielLocalException("Se necesita el .cer junto con el .key, o un .pfx.");

        // The password is resolved before any signature file is read, so a missing password is
        // reported ahead of a bad .cer, .key or .pfx path.
        var contrasena = LeerContrasena(rfc, carpeta, rutaContrasena, env);
        // When a .pfx is present, any .cer or .key path given with it is ignored and never
        // validated.
        return rutaPfx is null
            ? new FielLocal(Leer(rutaCertificado!, ".cer"), Leer(rutaLlave!, ".key"), null, contrasena)
            : new FielLocal(null, null, Leer(rutaPfx, ".pfx"), contrasena);
    }

    /// <summary>
    /// Describe de dónde saldría la e.firma de <paramref name="rfc"/>, sin abrirla ni validarla:
    /// la carpeta del RFC, qué archivos tiene, de dónde sale la contraseña y qué falta o sobra.
    /// </summary>
    /// <remarks>
    /// No es un duplicado de <see cref="Resolver(string, string?, string?, string?, string?)"/>:
    /// aquella abre los archivos y falla al primer problema; esta no abre ninguna e.firma, solo
    /// mira la carpeta.
    /// </remarks>
    public static FielLocalInfo Inspeccionar(string rfc, Func<string, string?> env, Func<string, bool>? esDelArchivo = null)
    {
        // Without a source check, a password found in a variable is reported by the variable's
        // name.
        esDelArchivo ??= static _ => false;
        var raiz = env("RALRIREX_FIEL_DIR");
        // A root of only spaces counts as unset, the same as in CarpetaDelRfc.
        if (string.IsNullOrWhiteSpace(raiz))
        {
            // Even without a folder, the password source is still reported, from the variables
            // alone.
            return new FielLocalInfo(null, null, null, FuenteContrasena(rfc, null, env, esDelArchivo), null);
        }

        var carpeta = Path.Combine(raiz, rfc);
        if (!Directory.Exists(carpeta))
        {
            return new FielLocalInfo(raiz, null, null, FuenteContrasena(rfc, null, env, esDelArchivo), null);
        }

        var pfx = Directory.GetFiles(carpeta, "*.pfx").Length;
        var cer = Directory.GetFiles(carpeta, "*.cer").Length;
        var key = Directory.GetFiles(carpeta, "*.key").Length;
        string? archivos;
        string? problema;
        // The .pfx is checked first, as in ArchivosQueUsa. With exactly one .pfx, extra .cer or
        // .key files do not matter, and Resolver would not throw either.
        if (pfx > 1)
        {
            archivos = null;
            problema = $"hay {pfx} archivos .pfx en {carpeta}; deja solo uno";
        }
        else if (pfx == 1)
        {
            archivos = ".pfx";
            problema = null;
        }
        else if (cer > 1 || key > 1)
        {
            archivos = null;
            problema = $"hay más de un .cer o .key en {carpeta}; deja solo uno de cada uno";
        }
        else if (cer == 1 && key == 1)
        {
            archivos = ".cer + .key";
            problema = null;
        }
        else if (cer + key == 1)
        {
            // Solo uno de los dos: le falta su pareja.
            archivos = null;
            problema = $"en {carpeta} hay un {(cer == 1 ? ".cer sin su .key" : ".key sin su .cer")}";
        }
        else
        {
            archivos = null;
            problema = $"la carpeta {carpeta} no tiene .cer + .key ni .pfx";
        }

        return new FielLocalInfo(raiz, carpeta, archivos, FuenteContrasena(rfc, carpeta, env, esDelArchivo), problema);
    }

    /// <summary>
    /// Cuál contraseña se va a usar para <paramref name="rfc"/>, sin averiguar si funciona, en el
    /// mismo orden que <see cref="LeerContrasena"/> cuando no se da ruta.
    /// </summary>
    /// <param name="carpeta">Carpeta del RFC, o <see langword="null"/> (RALRIREX_FIEL_DIR no está o la carpeta no existe).</param>
    /// <returns>
    /// <see cref="ArchivoContrasena"/> (el de la carpeta del RFC), <see cref="FuenteConfiguracion"/>
    /// si la variable salió de la configuración guardada, el nombre de la variable
    /// (<c>RALRIREX_FIEL_PASSWORD_{rfc}</c> o <c>RALRIREX_FIEL_PASSWORD</c>), o <see langword="null"/>
    /// si no hay ninguna.
    /// </returns>
    private static string? FuenteContrasena(string rfc, string? carpeta, Func<string, string?> env, Func<string, bool> esDelArchivo)
    {
        // Same order as LeerContrasena without an explicit path: the folder file first, then the
        // RFC variable, then the general one.
        if (carpeta is not null && File.Exists(Path.Combine(carpeta, ArchivoContrasena)))
        {
            return ArchivoContrasena;
        }

        foreach (var nombre in new[] { $"RALRIREX_FIEL_PASSWORD_{rfc}", "RALRIREX_FIEL_PASSWORD" })
        {
            if (!string.IsNullOrEmpty(env(nombre)))
            {
                // The name says where to change the password, never its value. A saved value is
                // reported as FuenteConfiguracion, not by the variable name the user could not
                // set.
                return esDelArchivo(nombre) ? FuenteConfiguracion : nombre;
            }
        }

        return null;
    }

    /// <summary>
    /// Ruta del <c>contrasena.txt</c> en claro de la carpeta del RFC, o <see langword="null"/> si
    /// no existe. No abre el archivo, solo dice si existe.
    /// </summary>
    public static string? ArchivoContrasenaEnClaro(string carpetaRfc)
    {
        var ruta = Path.Combine(carpetaRfc, ArchivoContrasena);
        return File.Exists(ruta) ? ruta : null;
    }

    /// <summary>
    /// Los archivos que se usan cuando no se mandaron rutas: los de la carpeta del RFC, en la
    /// forma canónica de RalriRex — el <c>.pfx</c> solo, o el <c>.cer</c> junto con el <c>.key</c>.
    /// </summary>
    /// <exception cref="FielLocalException">Hay más de un archivo de una clase.</exception>
    public static (string? Cer, string? Key, string? Pfx) ArchivosQueUsa(string carpeta)
    {
        // A single .pfx wins, and .cer and .key are not even listed then. With no .pfx, either
        // half may come back null, and Resolver turns a half pair into its error.
        var pfx = Unico(carpeta, "*.pfx");
        return pfx is not null ? (null, null, pfx) : (Unico(carpeta, "*.cer"), Unico(carpeta, "*.key"), null);
    }

    /// <summary>
    /// Valida una ruta igual que a los archivos de la e.firma: extensión, existencia y tamaño.
    /// Devuelve la ruta completa.
    /// </summary>
    public static string ValidarArchivo(string ruta, string extension) => Validar(ruta, extension);

    /// <summary>La carpeta del RFC dentro de RALRIREX_FIEL_DIR, o <see langword="null"/> si no está puesta o no existe.</summary>
    private static string? CarpetaDelRfc(string rfc, Func<string, string?> env)
    {
        var raiz = env("RALRIREX_FIEL_DIR");
        if (string.IsNullOrWhiteSpace(raiz))
            return null;
        var carpeta = Path.Combine(raiz, rfc);
        // A missing folder is treated like an unset root, so Resolver falls back to explicit paths
        // or returns null.
        return Directory.Exists(carpeta) ? carpeta : null;
    }

    private static string? Unico(string carpeta, string patron)
    {
        var archivos = Directory.GetFiles(carpeta, patron);
        // Two or more matches throw instead of picking one arbitrarily.
        return archivos.Length switch
        {
            0 => null,
            1 => archivos[0],
            _ => throw new FielLocalException($"Hay más de un archivo {patron} en {carpeta}; deja solo uno."),
        };
    }

    private static string LeerContrasena(string rfc, string? carpeta, string? rutaContrasena, Func<string, string?> env)
    {
        // An explicit path must pass the same checks as a key file, with .txt and at most 64 KB.
        // Trim drops a trailing newline left by an editor. Variable values are not trimmed.
        if (rutaContrasena is not null)
            return File.ReadAllText(Validar(rutaContrasena, ".txt")).Trim();

        if (carpeta is not null && File.Exists(Path.Combine(carpeta, ArchivoContrasena)))
            return File.ReadAllText(Path.Combine(carpeta, ArchivoContrasena)).Trim();

        // The RFC-specific variable takes precedence over the general one; an empty one counts as
        // unset, as in FuenteContrasena.
        var password = env($"RALRIREX_FIEL_PASSWORD_{rfc}") is { Length: > 0 } propia ? propia : env("RALRIREX_FIEL_PASSWORD");
        if (!string.IsNullOrEmpty(password))
            return password;

        // The message names where to put the password and never echoes any value.
        throw new FielLocalException(
            $"No encontré la contraseña de la e.firma de {rfc}. "
            + $"Ponla en {ArchivoContrasena} dentro de la carpeta del RFC "
            + $"o en la variable de entorno RALRIREX_FIEL_PASSWORD_{rfc}. No la escribas en el chat.");
    }

    private static byte[] Leer(string ruta, string extension) => File.ReadAllBytes(Validar(ruta, extension));

    // La ruta es texto del asistente: con GetFullPath es la del archivo de verdad y no una
    // llena de "..", y una extensión ajena no pasa por .pfx/.cer/.key aunque exista.
    private static string Validar(string ruta, string extension)
    {
        // A relative path resolves against the process's current directory. The messages then show
        // the full path that was actually checked.
        var completa = Path.GetFullPath(ruta);
        // The extension check ignores case, so .PFX is accepted for .pfx. It runs before the
        // existence check, so a wrong extension is reported even for a missing file.
        if (!string.Equals(Path.GetExtension(completa), extension, StringComparison.OrdinalIgnoreCase))
            throw new FielLocalException($"Se esperaba un archivo {extension}: {completa}");
        var info = new FileInfo(completa);
        if (!info.Exists) throw new FielLocalException($"No existe el archivo {completa}");
        if (info.Length > MaxBytes)
            throw new FielLocalException(
                $"El archivo {completa} es demasiado grande para ser parte de una e.firma.");
        return completa;
    }
}

/// <summary>
/// Una e.firma leída de disco: el .cer con el .key, o el .pfx, y su contraseña.
/// </summary>
public sealed record FielLocal(
    byte[]? Certificado,
    byte[]? LlavePrivada,
    byte[]? Pfx,
    string Contrasena);

/// <summary>Una e.firma en disco que no se puede usar: falta o sobra un archivo, no es válido o no hay contraseña.</summary>
public sealed class FielLocalException(string message) : Exception(message);

/// <summary>
/// Qué hay en disco para la e.firma de un RFC, sin leer su contenido.
/// </summary>
/// <param name="Raiz">
/// El valor de <c>RALRIREX_FIEL_DIR</c>, o <c>null</c> si no está puesto o es espacios.
/// </param>
/// <param name="Carpeta">
/// <c>Raiz/rfc</c>, o <c>null</c> si no hay raíz o no existe la carpeta.
/// </param>
/// <param name="Archivos">
/// <c>".pfx"</c> si la carpeta tiene un .pfx; <c>".cer + .key"</c> si tiene un par completo. En
/// cualquier otro caso es <c>null</c> y, si la carpeta existe, lo que falta o sobra va en
/// <see cref="Problema"/>.
/// </param>
/// <param name="FuenteContrasena">
/// Cuál contraseña se va a usar, nunca el valor en sí: <c>null</c> si no hay ninguna,
/// <c>"contrasena.txt"</c> si está en la carpeta, <c>"la configuración de RalriRex (cifrada)"</c>
/// si la guardó la ventana "Configurar RalriRex", o el nombre literal de la variable, tal como el
/// servidor la busca.
/// </param>
/// <param name="Problema">Lo que falta o sobra en la carpeta, o <c>null</c>.</param>
public sealed record FielLocalInfo(
    string? Raiz,
    string? Carpeta,
    string? Archivos,
    string? FuenteContrasena,
    string? Problema)
{
    /// <summary>
    /// Hay a la vez archivos y contraseña.
    /// </summary>
    public bool Lista => Archivos is not null && FuenteContrasena is not null;

    /// <summary>
    /// Por qué la e.firma no está lista, en una frase que nombra la carpeta, el problema o la
    /// variable concreta; <see langword="null"/> si está lista.
    /// </summary>
    public string? MotivoNoLista(string rfc)
    {
        if (this is { Lista: false })
        {
            // Checks follow the lookup path: root, then folder, then files, then password.
            if (Raiz is null)
                return $"la variable RALRIREX_FIEL_DIR no está configurada en el servidor MCP";
            if (Carpeta is null)
                return $"no existe la carpeta {Path.Combine(Raiz, rfc)}";
            // When the folder exists, Problema is null only if Archivos is set. So here the only
            // thing missing is the password.
            return Problema is not null
                ? Problema
                : $"no hay contraseña: guárdala en la ventana \"Configurar RalriRex\" (o pon contrasena.txt en {Carpeta} o la variable RALRIREX_FIEL_PASSWORD_{rfc})";
        }

        return null;
    }
}
