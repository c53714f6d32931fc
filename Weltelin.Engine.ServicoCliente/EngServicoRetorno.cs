/*
 * Holds one remote call's result, deserialized from XML whose root element is EngRetorno.
 */
using System;
using System.Data;
using System.Xml.Serialization;

namespace Weltelin.Engine.ServicoCliente
{
    [Serializable()]
    [XmlRoot("EngRetorno")]
    public class EngServicoRetorno
    {
        public EngServicoRetorno()
        {
            // XmlSerializer runs this constructor, so elements missing from a reply keep these
            // defaults.
            this.Sucesso = true;
            this.MensagemRetorno = string.Empty;
            this.SessionID = string.Empty;
        }

        public string Codigo { get; set; }

        public bool Sucesso { get; set; }

        public string MensagemRetorno { get; set; }

        public string SessionID { get; set; }

        public Int32 Empresa { get; set; }

        public DataSet DataSetAssociado { get; set; }
    }
}
