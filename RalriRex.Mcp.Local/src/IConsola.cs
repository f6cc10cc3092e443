namespace RalriRex.Mcp.Local;

/// <summary>La consola con la que habla <see cref="Configurador"/>.</summary>
public interface IConsola
{
    void Escribir(string texto);

    /// <summary>Una línea, o <c>null</c> si se cerró la entrada.</summary>
    string? LeerLinea();

    /// <summary>Una línea sin mostrarla en pantalla, o <c>null</c> si se cerró la entrada.</summary>
    string? LeerSecreto();
}
