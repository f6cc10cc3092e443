namespace RalriRex.Mcp.Local;

/// <summary>
/// Cifra y descifra los secretos que se guardan en <c>config.json</c>.
/// </summary>
public interface IProtectorSecretos
{
    /// <summary>Si este equipo puede cifrar y descifrar.</summary>
    bool Disponible { get; }

    /// <summary>El valor cifrado, como texto.</summary>
    string Proteger(string valor);

    /// <summary>El valor en claro; lanza <see cref="System.Security.Cryptography.CryptographicException"/> si no se puede descifrar.</summary>
    string Desproteger(string protegido);
}
