namespace RalriRex.Mcp.Core;

/// <summary>
/// Contenido de la FIEL listo para enviar: el certificado en claro y, cifrados con JWE,
/// la llave privada, el PFX y la contraseña.
/// </summary>
public sealed record FielCifrada(
    byte[]? Certificado,
    string? LlavePrivadaJwe,
    string? PfxJwe,
    string ContrasenaJwe);
