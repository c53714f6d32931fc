using System;

namespace Weltelin.ERP.NFE.Starter
{
    /// <summary>
    /// Serialized XML uses the root element EngRetorno rather than the class name, so documents
    /// must match it.
    /// </summary>
    [Serializable()]
    [System.Xml.Serialization.XmlRoot("EngRetorno")]
    public class EngServicoRetorno
    {
        public EngServicoRetorno()
        {
            // A new instance reports success with empty, non-null strings until set otherwise;
            // Codigo stays null and Empresa zero.
            this.Sucesso = true;
            this.MensagemRetorno = string.Empty;
            this.SessionID = string.Empty;
        }

        public string Codigo { get; set; }

        /// <summary>
        /// Status da resposta do servidor, seja verdadeiro ou falso.
        /// </summary>
        public bool Sucesso { get; set; }

        /// <summary>
        /// Texto da resposta do servidor.
        /// </summary>
        public string MensagemRetorno { get; set; }

        /// <summary>
        /// Numero da Sessão retornado pelo servidor
        /// </summary>
        public string SessionID { get; set; }

        /// <summary>
        /// Número da empresa a ser usada.
        /// </summary>
        public int Empresa { get; set; }

        public System.Data.DataSet DataSetAssociado { get; set; }
    }
}
