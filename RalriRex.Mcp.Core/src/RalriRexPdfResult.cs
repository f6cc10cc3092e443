using System.Diagnostics.CodeAnalysis;

namespace RalriRex.Mcp.Core
{
    /// <summary>
    /// Resultado de pedir el PDF de una factura.
    ///
    /// El caso de éxito trae los bytes del PDF y el nombre del archivo. El caso de error
    /// trae la <see cref="Falla"/>.
    /// Siempre construir uno con <see cref="Ok"/> o <see cref="Fail(FallaRalriRex)"/>, para que
    /// un resultado no quede a medio llenar.
    /// </summary>
    public sealed record RalriRexPdfResult
    {
        /// <summary>
        /// Success is stored apart from Falla, while StatusCode and Error read only Falla. Ok and
        /// Fail keep the two in step.
        /// </summary>
        public RalriRexPdfResult(bool Success, byte[] Pdf, string FileName, FallaRalriRex Falla)
        {
            this.Success = Success;
            this.Pdf = Pdf;
            this.FileName = FileName;
            this.Falla = Falla;
        }



        /// <summary>
        /// Callers should branch on this, not on Pdf being non-null.
        /// </summary>
        public bool Success { get; init; }

        /// <summary>
        /// Null on failure. Fail never sets the bytes or the file name.
        /// </summary>
        public byte[] Pdf { get; init; }

        public string FileName { get; init; }

        /// <summary>Falla del PDF; nula si la descarga resultó bien.</summary>
        public FallaRalriRex Falla { get; init; }



        /// <summary>200 si todo fue bien; el estado de la falla si no.</summary>
        public int StatusCode => Falla?.StatusCode ?? 200;

        /// <summary>El mensaje de la falla; nulo si todo fue bien.</summary>
        public string Error => Falla?.Mensaje;

        /// <summary>
        /// True si la falla se debe a la llave de cifrado.
        /// </summary>
        public bool RechazoPorLlaveDeCifrado => Falla?.Motivo == MotivoFalla.LlaveDeCifrado;



        /// <summary>PDF listo.</summary>
        public static RalriRexPdfResult Ok(byte[] pdf, string fileName) =>
            new(Success: true, Pdf: pdf, FileName: fileName, Falla: null);

        /// <summary>Resultado fallido con la falla dada.</summary>
        public static RalriRexPdfResult Fail(FallaRalriRex falla) =>
            new(Success: false, Pdf: null, FileName: null, Falla: falla);

        /// <summary>La falla se clasifica con el estado recibido.</summary>
        public static RalriRexPdfResult Fail(int status, string error, bool ralriRexManaged = false) =>
            Fail(ClasificadorFallas.Clasificar(status, error, null, ralriRexManaged: ralriRexManaged));
    }
}
