namespace RalriRex.Mcp.Local;

/// <summary>
/// Lee el origen de la e.firma (RALRIREX_ORIGEN_EFIRMA) y lo acota a sus tres valores: auto,
/// archivos o ralrirex. Vacío cuenta como auto.
/// </summary>
/// <remarks>
/// Un valor desconocido da <see cref="OrigenEfirma.Auto"/> y hace que
/// <see cref="TryParse(string, out OrigenEfirma)"/> devuelva <see langword="false"/>, para que el
/// llamador pueda avisar.
/// </remarks>
public static class OrigenEfirmaParser
{
    public static bool TryParse(string? valor, out OrigenEfirma origen)
    {
        // Null, blank, surrounding spaces and any letter case are accepted: " ARCHIVOS " gives
        // Archivos.
        switch ((valor ?? "").Trim().ToLowerInvariant())
        {
            case "" or "auto": origen = OrigenEfirma.Auto; return true;
            case "archivos":   origen = OrigenEfirma.Archivos; return true;
            case "ralrirex":      origen = OrigenEfirma.Ralrirex; return true;
            // An unknown value still yields Auto, but false lets the caller warn instead of
            // silently switching.
            default:           origen = OrigenEfirma.Auto; return false;
        }
    }

    /// <summary>Los valores aceptados, para decírselo al asistente con las mismas palabras que espera.</summary>
    public const string Valores = "auto, archivos o ralrirex";
}
