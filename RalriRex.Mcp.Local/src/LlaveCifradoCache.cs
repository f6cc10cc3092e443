namespace RalriRex.Mcp.Local;

/// <summary>
/// Recuerda en memoria la llave de cifrado, para no consultarla en cada uso.
/// </summary>
/// <remarks>
/// La cache dura una hora: basta para no releer en la misma corrida, y una llave rotada deja
/// de usarse a más tardar una hora después.
/// </remarks>
public sealed class LlaveCifradoCache(TimeProvider time)
{
    /// <summary>Lo que dura una lectura antes de volver a preguntar: basta para no releer en la
    /// misma corrida, y acota a cuánto puede quedarse pendiente una llave recién rotada.</summary>
    public static readonly TimeSpan TiempoDeVida = TimeSpan.FromHours(1);

    private (string Valor, DateTimeOffset Hasta)? _actual;

    public async Task<string> ObtenerAsync(Func<CancellationToken, Task<string?>> obtener, CancellationToken ct)
    {
        // The check is strictly before Hasta, so at the exact expiry instant obtener runs again.
        // If obtener throws, nothing is stored and the next call asks again.
        if (_actual is { } previo && time.GetUtcNow() < previo.Hasta)
            return previo.Valor;
        var actual = await obtener(ct);
        // Expiry counts from when the read finished: a read ending at 10:00 is reused until 11:00.
        // A null read is not stored, so the next call asks again.
        if (actual is not null) _actual = (actual, time.GetUtcNow() + TiempoDeVida);
        return actual!;
    }

    /// <summary>Quita lo guardado: la próxima vez se vuelve a consultar.</summary>
    public void Invalidar() => _actual = null;
}
