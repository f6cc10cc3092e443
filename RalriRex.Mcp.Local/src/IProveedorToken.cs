namespace RalriRex.Mcp.Local;

/// <summary>
/// Da el token de acceso a la API de RalriRex y lo descarta cuando la API lo rechaza.
/// </summary>
public interface IProveedorToken
{
    /// <summary>El token vigente; lanza <see cref="TokenNoEmitidoException"/> si no se pudo obtener.</summary>
    Task<string> ObtenerAsync(CancellationToken ct);

    /// <summary>Descarta <paramref name="tokenUsado"/>; true si vale la pena repetir la llamada con otro token.</summary>
    bool Invalidar(string tokenUsado);
}
