/*
 * JSON bodies for two SEFIN Nacional POST calls, read and written with System.Text.Json: one sends
 * a DPS and one registers an event on an NFS-e. Each JsonPropertyName fixes the exact JSON key, so
 * a key spelled differently is not mapped and its property stays null.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Weltelin.ERP.NFE.Starter
{
    /// <summary>POST /nfse da SEFIN Nacional.</summary>
    public class NFSePostRequest
    {
        [JsonPropertyName("dpsXmlGZipB64")]
        public string DpsXmlGZipB64 { get; set; }
    }

    public class NFSePostResponse
    {
        [JsonPropertyName("chaveAcesso")]
        public string ChaveAcesso { get; set; }

        [JsonPropertyName("idDps")]
        public string IdDps { get; set; }

        [JsonPropertyName("nfseXmlGZipB64")]
        public string NfseXmlGZipB64 { get; set; }

        /// <summary>
        /// This is null, not an empty list, when the reply has no erros key.
        /// </summary>
        [JsonPropertyName("erros")]
        public List<NFSePostResponseErro> Erros { get; set; }
    }

    public class NFSePostResponseErro
    {
        [JsonPropertyName("codigo")]
        public string Codigo { get; set; }

        [JsonPropertyName("descricao")]
        public string Descricao { get; set; }
    }

    /// <summary>POST /nfse/{id}/eventos da SEFIN Nacional.</summary>
    public class NFSeEventosPostRequest
    {
        [JsonPropertyName("pedidoRegistroEventoXmlGZipB64")]
        public string PedidoRegistroEventoXmlGZipB64 { get; set; }
    }

    public class NFSeEventosPostResponse
    {
        [JsonPropertyName("eventoXmlGZipB64")]
        public string EventoXmlGZipB64 { get; set; }

        /// <summary>
        /// The error list key is singular here, erro, while NFSePostResponse uses erros.
        /// </summary>
        [JsonPropertyName("erro")]
        public List<NFSeEventosPostResponseErro> Erro { get; set; }
    }

    public class NFSeEventosPostResponseErro
    {
        [JsonPropertyName("codigo")]
        public string Codigo { get; set; }

        [JsonPropertyName("descricao")]
        public string Descricao { get; set; }
    }
}
