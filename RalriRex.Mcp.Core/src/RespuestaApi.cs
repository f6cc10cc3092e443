using System.Runtime.CompilerServices;

namespace RalriRex.Mcp.Core
{
    /// <summary>
    /// Respuesta de la API de RalriRex, sin importar de dónde venga.
    ///
    /// Los estados de negocio no suben como excepción, sino que la respuesta viaja
    /// tal cual con su <see cref="Falla"/>.
    /// </summary>
    public sealed record RespuestaApi
    {
        /// <summary>
        /// Exito depends only on Falla, never on Status. A response with a 2xx Status and a
        /// non-null Falla still counts as failed.
        /// </summary>
        public RespuestaApi(int Status, string ContentType, byte[] Cuerpo, string NombreArchivo, string RequestId, FallaRalriRex Falla)
        {
            this.Status = Status;
            this.ContentType = ContentType;
            this.Cuerpo = Cuerpo;
            this.NombreArchivo = NombreArchivo;
            this.RequestId = RequestId;
            this.Falla = Falla;
        }



        /// <summary>
        /// Kept on success too, so callers can log it either way.
        /// </summary>
        public int Status { get; init; }

        public string ContentType { get; init; }

        /// <summary>Cuerpo crudo (PDF, PNG o JSON).</summary>
        public byte[] Cuerpo { get; init; }

        /// <summary>
        /// May be null when the body is JSON or an image.
        /// </summary>
        public string NombreArchivo { get; init; }

        /// <summary>RequestId de la sesión del SAT, si la respuesta lo trae.</summary>
        public string RequestId { get; init; }

        /// <summary>True si <see cref="Falla"/> está nula.</summary>
        public bool Exito => Falla == null;

        /// <summary>
        /// La falla que clasifica este estado recibido. Nula si todo fue bien.
        /// </summary>
        public FallaRalriRex Falla { get; init; }

        /// <summary>
        /// True si la falla se debe a la llave de cifrado.
        /// </summary>
        public bool RechazoPorLlaveDeCifrado => Falla?.Motivo == MotivoFalla.LlaveDeCifrado;
    }
}
