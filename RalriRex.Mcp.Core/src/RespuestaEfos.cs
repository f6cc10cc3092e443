using System.Globalization;
using System.Text.Json;
using ModelContextProtocol.Protocol;

namespace RalriRex.Mcp.Core;

/// <summary>
/// Registro de la lista del artículo 69-B que publica el SAT.
/// </summary>
public sealed record RegistroEfos(
    string Rfc,
    string Nombre,
    string? Situacion,
    IReadOnlyList<PublicacionEfos> Publicaciones,
    DateOnly? CargadoEl);

/// <summary>Resultado de validar uno o varios RFC contra la lista del 69-B.</summary>
public sealed record ResultadoEfos(
    IReadOnlyList<RegistroEfos> Registros,
    FallaRalriRex Falla);

/// <summary>
/// La forma con la que el SAT publica la lista del artículo 69-B
/// del CFF: un arreglo JSON de contribuyentes. Cada uno trae el RFC, la razón
/// social, la situación del contribuyente y, por cada etapa del procedimiento
/// (presunto, desvirtuado, definitivo y sentencia favorable), el oficio y la
/// fecha de su publicación en la página del SAT y en el Diario Oficial.
/// </summary>
public static class RespuestaEfos
{
    /// <summary>Tras buscar, no se hallaron coincidencias.</summary>
    public const string TextoNoEncontrado = "RFC No encontrado";

    /// <summary>Las cuatro etapas de la lista, en el orden del procedimiento.</summary>
    private static readonly (string Etapa, string OficioNombre, string FechaNombre)[] Etapas =
    [
        ("presunto", "Presuncion", "Presuntos"),
        ("desvirtuado", "Desvirtuaron", "Desvirtuados"),
        ("definitivo", "Definitivos", "Definitivos"),
        ("sentencia favorable", "SentenciaFavorable", "SentenciaFavorable"),
    ];

    /// <summary>Lee la lista, no ordenada, tal como la publica el SAT.</summary>
    public static IReadOnlyList<RegistroEfos> Leer(string cuerpo)
    {
        // The document is disposed on return, so every value is copied into strings and dates
        // before the loop ends.
        using var documento = JsonDocument.Parse(cuerpo);
        // A malformed body throws in Parse, and a non-array root throws here.
        if (documento.RootElement.ValueKind != JsonValueKind.Array)
            throw new JsonException("Se esperaba un arreglo de contribuyentes.");

        var registros = new List<RegistroEfos>();
        foreach (var elemento in documento.RootElement.EnumerateArray())
        {
            // Entries that are not objects are skipped without error.
            if (elemento.ValueKind != JsonValueKind.Object) continue;

            // Stages with neither notice nor date are dropped, so the list may be empty. Kept
            // stages follow the procedure order in Etapas.
            var publicaciones = Etapas
                // Property names are built from the stage's parts, e.g.
                // "numeroOficioGlobalPresuncionSAT" or "publicacionDOFDefinitivos".
                .Select(etapa => new PublicacionEfos(
                    etapa.Etapa,
                    Texto(elemento, "numeroOficioGlobal" + etapa.OficioNombre + "SAT"),
                    Fecha(elemento, "publicacionPaginaSAT" + etapa.FechaNombre),
                    Texto(elemento, "numeroOficioGlobal" + etapa.OficioNombre + "DOF"),
                    Fecha(elemento, "publicacionDOF" + etapa.FechaNombre)))
                .Where(p => p.TieneDatos)
                .ToList();

            // A missing RFC becomes "?". Nombre and Situacion may still be null, and Resultado
            // substitutes text for them.
            registros.Add(new RegistroEfos(
                Texto(elemento, "rfc") ?? "?",
                Texto(elemento, "nombreContribuyente"),
                Texto(elemento, "situacionContribuyente"),
                publicaciones,
                Fecha(elemento, "createdAt")));
        }

        return registros;
    }

    /// <summary>El texto con la validación, una línea por etapa.</summary>
    public static CallToolResult Resultado(string rfc, IReadOnlyList<RegistroEfos> registros)
    {
        // An empty list is reported as not found. The RFC is shown exactly as the caller passed
        // it.
        var texto = registros.Count == 0
            ? $"El RFC {rfc} no aparece en la lista del artículo 69-B del Código Fiscal de la " +
              $"Federación (EFOS: contribuyentes que el SAT presume o determinó que emiten " +
              $"comprobantes de operaciones inexistentes), según la copia de la lista del SAT " +
              $"que mantiene RalriRex."
            : string.Join('\n', new List<string>
              {
                  $"El RFC {rfc} aparece en la lista del artículo 69-B del Código Fiscal de la " +
                  $"Federación (EFOS), según la copia de la lista del SAT que mantiene RalriRex:",
              }
              .Concat(registros.SelectMany(r =>
              {
                  // The load date is shown only when createdAt parsed as a date.
                  var corte = r.CargadoEl is { } fecha
                      ? $" (dato cargado por RalriRex el {fecha:yyyy-MM-dd})"
                      : "";
                  // Each record gives one summary line, then one line per stage with the stage
                  // name capitalized. A SAT or DOF part appears only if its notice or date exists.
                  return new[]
                  {
                      $"- {r.Rfc} · {r.Nombre ?? "sin nombre"} · situación: {r.Situacion ?? "sin dato"}{corte}.",
                  }.Concat(r.Publicaciones.Select(p =>
                      $"  {char.ToUpperInvariant(p.Etapa[0])}{p.Etapa[1..]}: " +
                      string.Join("; ", new[]
                      {
                          p.OficioSat is not null || p.FechaSat is not null
                              ? $"SAT oficio {p.OficioSat ?? "?"}{Dia(p.FechaSat)}"
                              : null,
                          p.OficioDof is not null || p.FechaDof is not null
                              ? $"DOF oficio {p.OficioDof ?? "?"}{Dia(p.FechaDof)}"
                              : null,
                      }.Where(s => s is not null))));
              }))
              .Append(
                  "Esto es información de la lista publicada por el SAT, no una opinión fiscal: " +
                  "para decidir qué hacer con operaciones con ese contribuyente, el usuario " +
                  "debe consultarlo con su contador o asesor."));

        return new CallToolResult
        {
            Content = [new TextContentBlock { Text = texto }],
        };
    }

    private static string Dia(DateOnly? fecha) =>
        fecha is null ? "" : $" del {fecha:yyyy-MM-dd}";

    private static string? Texto(JsonElement elemento, string nombre)
    {
        // A missing property, a non-string value or an empty string all give null. Any other text
        // is trimmed.
        return Propiedad(elemento, nombre) is { ValueKind: JsonValueKind.String } valor &&
               valor.GetString() is { Length: > 0 } texto
            ? texto.Trim()
            : null;
    }

    private static DateOnly? Fecha(JsonElement elemento, string nombre)
    {
        var texto = Texto(elemento, nombre);
        // Only the first ten characters are parsed, so a timestamp such as "2021-03-15T00:00:00Z"
        // gives 2021-03-15. Shorter or non-ISO text gives null.
        return texto is not null && texto.Length >= 10 &&
               DateOnly.TryParseExact(texto[..10], "yyyy-MM-dd", CultureInfo.InvariantCulture,
                   DateTimeStyles.None, out var fecha)
            ? fecha
            : null;
    }

    private static JsonElement? Propiedad(JsonElement elemento, string nombre)
    {
        foreach (var propiedad in elemento.EnumerateObject())
        {
            // Names match ignoring case, and the first matching property wins when a name repeats.
            if (string.Equals(propiedad.Name, nombre, StringComparison.OrdinalIgnoreCase))
                return propiedad.Value;
        }
        return null;
    }
}
