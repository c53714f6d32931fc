/*
 * Runs an MDF-e event of the type given at construction. The ERP service prepares the event XML
 * and its parameters, and the XML is signed with a certificate from the current user's personal
 * store. It is then wrapped in a SOAP 1.2 envelope and posted to the event-reception web service,
 * and the response is passed back to the ERP through TratarEventoA3. Executar drives EventoMDFe,
 * which calls AssinarMdfeXml and then EnviarEventoMdfe. Each failing step throws an
 * ArgumentException carrying the service message, and Executar turns it into an "ERRO: " reply.
 */
using Weltelin.ERP.NFE.Starter;
using Serilog;
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;

namespace Weltelin.ERP.NFE.Starter
{
    public class EnviarEventoMDFe : IOperacaoWeltelinRest
    {
        /// <summary>
        /// Second part of the ERP service name, appended after "ErpManifestoDocumentoFiscal;" to
        /// choose which event the first call prepares.
        /// </summary>
        protected string TipoEvento { get; set; }

        public EnviarEventoMDFe(string tipoEvento)
        {
            TipoEvento = tipoEvento;
        }
        public byte[] Executar(string UrlWeltelin, NameValueCollection Pars)
        {
            string emitir = "OK";

            try
            {
                long mdf_id = Convert.ToInt64(Pars["mdf_id"]);
                string usuario = Pars["usuario"];
                string eng_session_id = Pars["eng_session_id"];
                int empresa = Convert.ToInt32(Pars["empresa"]);

                // The result is not inspected here, because EventoMDFe reports failure only by
                // throwing.
                EngServicoRetorno retorno = EventoMDFe(UrlWeltelin, empresa, mdf_id, usuario, eng_session_id);
            }
            catch (Exception ex)
            {
                // Up to five levels of InnerException are unwrapped before logging and replying.
                if (ex.InnerException != null) ex = ex.InnerException;
                if (ex.InnerException != null) ex = ex.InnerException;
                if (ex.InnerException != null) ex = ex.InnerException;
                if (ex.InnerException != null) ex = ex.InnerException;
                if (ex.InnerException != null) ex = ex.InnerException;

                emitir = ex.Message;
                Log.Error(ex, "Erro ao enviar evento MDFe: {0}", ex.Message);
                return Encoding.UTF8.GetBytes("ERRO: " + emitir);
            }
            return Encoding.UTF8.GetBytes(emitir);
        }

        private EngServicoRetorno EventoMDFe(string urlWeltelin, int empresa, long mdf_id, string usuario, string eng_session_id)
        {
            // Obtém as informações do MDFe na API.
            EngServicoRetorno retorno = new EngServicoRetorno();
            IEngServicoCliente executor = EngServicoFactory.Create();
            NameValueCollection nvc = new NameValueCollection();
            nvc["mdf_id"] = mdf_id.ToString();
            nvc["usuario"] = usuario;
            string servico = "ErpManifestoDocumentoFiscal;" + TipoEvento;

            retorno = executor.Execute(urlWeltelin, servico, empresa, eng_session_id, nvc);

            if (!retorno.Sucesso)
            {
                throw new ArgumentException(retorno.MensagemRetorno);
            }

            // Carrega as informações de retorno.
            string[] infoRetorno = retorno.MensagemRetorno.Split(';');
            // MensagemRetorno is a ';'-separated list read by position: configuration type, event
            // record id, event code, certificate CNPJ, event id and XML content. Extra fields are
            // ignored, and fewer than six throw IndexOutOfRangeException, which Executar reports
            // as an error.
            int configuracao_tp = Convert.ToInt32(infoRetorno[0]);
            long mde_id = Convert.ToInt64(infoRetorno[1]);
            int mde_evento = Convert.ToInt32(infoRetorno[2]);
            string cnpj_certificado = infoRetorno[3];
            string mde_id_evento = infoRetorno[4];
            string xml_conteudo = infoRetorno[5];

            //Assina o XML do MDFe.
            using (X509Store x509Store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                // OpenExistingOnly makes Open fail rather than create the store when it does not
                // exist.
                x509Store.Open(OpenFlags.OpenExistingOnly);
                // The certificate is looked up by the CNPJ returned by the service; the signing
                // lookup passes true and the sending lookup below passes false.
                var certificado = CertUtils.ObterCertificado(cnpj_certificado, x509Store, true);

                (retorno, xml_conteudo) = AssinarMdfeXml(xml_conteudo, mde_id_evento, certificado.certificado);

                if (!retorno.Sucesso)
                {
                    x509Store.Close();

                    throw new ArgumentException(retorno.MensagemRetorno);
                }
                x509Store.Close();
            }

            //Enviar o XML do MDFe
            using (X509Store x509Store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                x509Store.Open(OpenFlags.OpenExistingOnly);
                var certificado = CertUtils.ObterCertificado(cnpj_certificado, x509Store, false);

                string xml_retorno = string.Empty;
                (retorno, xml_retorno) = EnviarEventoMdfe(configuracao_tp, empresa, xml_conteudo, mde_id_evento, certificado.certificado);

                if (!retorno.Sucesso)
                {
                    x509Store.Close();

                    throw new ArgumentException(retorno.MensagemRetorno);
                }

                // The response XML is Base64-encoded from its UTF-8 bytes before it goes into the
                // parameters for TratarEventoA3.
                xml_retorno = Convert.ToBase64String(Encoding.UTF8.GetBytes(xml_retorno));

                // The follow-up call reuses the same executor and session, with a fresh parameter
                // set naming the manifest, event record, event code and event id.
                servico = "ErpManifestoDocumentoFiscal;TratarEventoA3";
                nvc = new NameValueCollection();
                nvc["mdf_id"] = mdf_id.ToString();
                nvc["mde_id"] = mde_id.ToString();
                nvc["mde_evento"] = mde_evento.ToString();
                nvc["mde_id_evento"] = mde_id_evento;
                nvc["xml_retorno"] = xml_retorno;

                retorno = executor.Execute(urlWeltelin, servico, empresa, eng_session_id, nvc);

                if (!retorno.Sucesso)
                {
                    x509Store.Close();

                    throw new ArgumentException(retorno.MensagemRetorno);
                }

                x509Store.Close();
            }
            // Returns the TratarEventoA3 result, which has replaced the earlier results.
            return retorno;
        }

        /// <summary>
        /// Signs the infEvento element whose id is idEvento through CertUtils.AssinarXml. On
        /// failure it returns Sucesso false with a fixed message and an empty string; otherwise it
        /// returns the new result object unchanged plus the signed content, which EnviarEventoMdfe
        /// Base64-decodes.
        /// </summary>
        public static (EngServicoRetorno Retorno, string XmlAssinado) AssinarMdfeXml(string xmlConteudoB64, string idEvento, X509Certificate2 certificadoAssinatura)
        {
            EngServicoRetorno retorno = new EngServicoRetorno();
            bool result = false;

            (result, xmlConteudoB64) = CertUtils.AssinarXml(xmlConteudoB64, certificadoAssinatura, "infEvento", idEvento);

            if (!result)
            {
                retorno.Sucesso = false;
                retorno.MensagemRetorno = "Erro ao assinar o XML do MDFe.";
                return (retorno, string.Empty);
            }

            return (retorno, xmlConteudoB64);
        }
        /// <summary>
        /// Sends one signed event: decodes the Base64 content, saves a copy to disk, builds the
        /// SOAP envelope and posts it with the certificate through CertUtils.SoapRequest, returning
        /// the raw response XML.
        /// </summary>
        public static (EngServicoRetorno Retorno, string XmlRetorno) EnviarEventoMdfe(
            int configuracaoTp,
            int empresa,
            string xmlConteudo,
            string idEvento,
            X509Certificate2 certificado)
        {
            EngServicoRetorno retorno = new EngServicoRetorno();

            // ServicePointManager settings are process-wide, so every later connection made
            // through it is limited to TLS 1.2 or 1.3.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls13 |
                                                   SecurityProtocolType.Tls12;

            xmlConteudo = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(xmlConteudo));

            // Encoding.UTF8.GetString keeps a leading byte-order mark as the character U+FEFF; it
            // is dropped so the text starts with the XML itself.
            if (xmlConteudo[0] == 0xFEFF) // BOM UTF-8
            {
                xmlConteudo = xmlConteudo.Substring(1);
            }

            // Copies go to the user's Documents folder under Weltelin Erp\MDFe, which is created
            // on first use. Sending the same event id again overwrites mdfe-<id>.xml.
            string mdfeFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Weltelin Erp", "MDFe");
            if (!Directory.Exists(mdfeFilePath))
            {
                Directory.CreateDirectory(mdfeFilePath);
            }

            File.WriteAllText(Path.Combine(mdfeFilePath, "mdfe-" + idEvento + ".xml"), xmlConteudo);

            string svc_recepcaoMdfe = @"https://mdfe.svrs.rs.gov.br/ws/MDFeRecepcaoEvento/MDFeRecepcaoEvento.asmx";

            // One configuration type value selects the alternative reception endpoint; an
            // MDFeRecepcaoEvento app setting, when present, overrides either choice.
            if (configuracaoTp == 17672) svc_recepcaoMdfe = "https://mdfe-homologacao.svrs.rs.gov.br/ws/MDFeRecepcaoEvento/MDFeRecepcaoEvento.asmx";
            svc_recepcaoMdfe = System.Configuration.ConfigurationManager.AppSettings["MDFeRecepcaoEvento"] ?? svc_recepcaoMdfe;

            var soapEnvelope = string.Empty;

            MemoryStream memstm = new MemoryStream();
            var namespaceMdfe = @"http://www.portalfiscal.inf.br/mdfe/wsdl/MDFeRecepcaoEvento";

            var xmlMdfeResultado = string.Empty;

            // An XML declaration is valid only at the start of a document, so any declaration in
            // the content is removed before the content is written raw into the body.
            xmlConteudo = CertUtils.RemoveXmlDeclarations(xmlConteudo);

            try
            {
                using (XmlTextWriter textEnvelopeMdfe = new XmlTextWriter(memstm, Encoding.UTF8))
                {
                    textEnvelopeMdfe.WriteStartDocument();
                    // The envelope uses the SOAP 1.2 namespace, matching the application/soap+xml
                    // content type sent below. The header is empty, and the body holds
                    // mdfeDadosMsg in the service's WSDL namespace.
                    textEnvelopeMdfe.WriteStartElement("soap:Envelope");
                    textEnvelopeMdfe.WriteAttributeString("xmlns:soap", @"http://www.w3.org/2003/05/soap-envelope");
                    textEnvelopeMdfe.WriteAttributeString("xmlns:xsi", @"http://www.w3.org/2001/XMLSchema-instance");
                    textEnvelopeMdfe.WriteAttributeString("xmlns:xsd", @"http://www.w3.org/2001/XMLSchema");
                    textEnvelopeMdfe.WriteStartElement("soap:Header");
                    textEnvelopeMdfe.WriteEndElement();
                    textEnvelopeMdfe.WriteStartElement("soap:Body");
                    textEnvelopeMdfe.WriteStartElement("mdfeDadosMsg");
                    textEnvelopeMdfe.WriteAttributeString("xmlns", namespaceMdfe);

                    // WriteRaw inserts the signed XML as markup rather than as escaped text.
                    textEnvelopeMdfe.WriteRaw(xmlConteudo);

                    textEnvelopeMdfe.WriteEndElement();
                    textEnvelopeMdfe.WriteEndElement();
                    // WriteEndDocument closes the Envelope element, which is still open.
                    textEnvelopeMdfe.WriteEndDocument();
                    textEnvelopeMdfe.Flush();

                    System.IO.StreamReader sr = new System.IO.StreamReader(memstm, Encoding.UTF8, true);
                    // The stream is flushed and rewound before reading, because otherwise the
                    // reader would start at the end and return nothing.
                    memstm.Seek(0, System.IO.SeekOrigin.Begin);
                    soapEnvelope += sr.ReadToEnd();
                }

                xmlMdfeResultado = CertUtils.SoapRequest(empresa, svc_recepcaoMdfe,
                    soapEnvelope, certificado,
                    namespaceMdfe,
                    "application/soap+xml");
            }
            catch (HttpRequestException ex)
            {
                // Only HttpRequestException becomes a failed result here; other exceptions
                // propagate to Executar.
                retorno.Sucesso = false;
                retorno.MensagemRetorno = "Erro ao enviar MDFe: " + ex.Message;
                Log.Error(ex, "Erro ao enviar MDFe: {0}", ex.Message);

                return (retorno, string.Empty);
            }

            return (retorno, xmlMdfeResultado);
        }

    }
}
