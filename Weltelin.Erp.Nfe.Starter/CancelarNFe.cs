/*
 * Cancels an electronic invoice by sending a cancellation event. Executar unpacks the request, and
 * EnviarEvento asks the ERP routine ConsultarCancelamento for the event data. EnviarEvento then
 * signs the event XML with AssinarXml, posts it to the event-reception web service through
 * EnviarEventoSefaz, checks the status code in the reply and reports the protocol to the ERP
 * routine CancelarNFe. ERP, signing and sending failures are raised as ArgumentException. Executar
 * catches every exception and returns it as an "ERRO: " text, so callers get a UTF-8 byte array
 * rather than an exception. GravarXML writes intermediate XML to disk at several stages.
 */
using Weltelin.ERP.NFE.Starter;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;

namespace Weltelin.ERP.NFE.Starter
{
    /// <summary>
    /// Holds no fields, so calls share nothing except the files that GravarXML writes.
    /// </summary>
    internal class CancelarNFe : IOperacaoWeltelinRest
    {
        /// <summary>
        /// A non-numeric nfe_id or empresa throws inside the try and is reported like any other
        /// failure, while a missing one converts to 0. "OK" is only the starting value: on success
        /// the reply is the message of the final ERP call.
        /// </summary>
        public byte[] Executar(string UrlWeltelin, NameValueCollection Pars)
        {
            string sRetorno = "OK";
            try
            {
                long nfe_id = Convert.ToInt64(Pars["nfe_id"]);
                string nfe_justificativa = Utils.RemoverAcento(Pars["nfe_justificativa"]);
                string usuario = Pars["usuario"];
                string eng_session_id = Pars["eng_session_id"];
                int empresa = Convert.ToInt32(Pars["empresa"]);
                EngServicoRetorno engServicoRetorno = EnviarEvento(UrlWeltelin, empresa, nfe_id, usuario, nfe_justificativa, eng_session_id);
                if (engServicoRetorno.Sucesso)
                {
                    sRetorno = engServicoRetorno.MensagemRetorno;
                }
            }
            catch (Exception exc)
            {
                // Up to five levels of InnerException are unwrapped, so the reported message comes
                // from the innermost exception when the chain is five deep or less.
                if (exc.InnerException != null) exc = exc.InnerException;
                if (exc.InnerException != null) exc = exc.InnerException;
                if (exc.InnerException != null) exc = exc.InnerException;
                if (exc.InnerException != null) exc = exc.InnerException;
                if (exc.InnerException != null) exc = exc.InnerException;

                sRetorno = exc.Message;
                Serilog.Log.Error(exc, "Erro ao cancelar NFe: {0}", exc.Message);
                return Encoding.UTF8.GetBytes("ERRO: " + sRetorno);
            }
            return Encoding.UTF8.GetBytes(sRetorno);
        }

        /// <summary>
        /// Runs the whole cancellation and returns the result of the ERP CancelarNFe call. It only
        /// returns when that call succeeds, since every failed step throws.
        /// </summary>
        private EngServicoRetorno EnviarEvento(string urlWeltelin,
                                               int empresa,
                                               long nfe_id,
                                               string usuario,
                                               string justificativa,
                                               string eng_session_id)
        {
            EngServicoRetorno engServicoRetorno = new EngServicoRetorno();
            string xml_conteudo = "";
            string chaveAcesso = "";
            string url_envio = "";
            IEngServicoCliente servico = EngServicoFactory.Create();
            NameValueCollection pars = new NameValueCollection();
            pars["nfe_id"] = nfe_id.ToString();
            pars["usuario"] = usuario;
            pars["nfe_justificativa"] = justificativa;
            // The reply to ConsultarCancelamento is not plain text: MensagemRetorno holds
            // hyphen-separated hex bytes that decode to a UTF-8 string of semicolon-separated
            // fields.
            string rotina = "ErpNotaFiscal;ConsultarCancelamento";
            engServicoRetorno = servico.Execute(urlWeltelin,
                                                rotina,
                                                empresa,
                                                eng_session_id,
                                                pars);
            if (!engServicoRetorno.Sucesso)
            {
                throw new ArgumentException(engServicoRetorno.MensagemRetorno);
            }
            byte[] bytesParametros = ConverterBytes(engServicoRetorno.MensagemRetorno);
            string parametros = Encoding.UTF8.GetString(bytesParametros);
            string[] dados = parametros.Split(';');
            // At least six fields are needed and any extra ones are ignored: access key,
            // certificate field, nft_id, send URL, event XML (hex-encoded again, like the outer
            // reply) and certificate CNPJ.
            if (dados.Length < 6)
            {
                throw new ArgumentException("Dados da NFE não foram recebidos corretamente do ERP");
            }
            chaveAcesso = dados[0];
            string certificadoDigital = dados[1];
            int nft_id = Convert.ToInt32(dados[2]);
            url_envio = dados[3];
            xml_conteudo = Encoding.UTF8.GetString(ConverterBytes(dados[4]));
            string cnpj_certificado = dados[5];

            string xmlRetorno = string.Empty;
            // GravarXML names the file after the access key, so this unsigned copy is overwritten
            // by the signed copies written later in EnviarEventoSefaz and after sending.
            GravarXML(chaveAcesso, xml_conteudo);
            // The current user's personal store is opened twice. ObterCertificado gets true here
            // for the signing certificate and false in the next block for the certificate passed
            // to the SOAP request.
            using (X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.OpenExistingOnly);
                (X509Certificate2 certificadoAssinatura, string msgVencimento) = CertUtils.ObterCertificado(cnpj_certificado, store, true);
                (engServicoRetorno, xml_conteudo) = AssinarXml(xml_conteudo, chaveAcesso, certificadoAssinatura);
                if (!engServicoRetorno.Sucesso)
                {
                    throw new ArgumentException(engServicoRetorno.MensagemRetorno);
                }
                store.Close();
            }
            using (X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.OpenExistingOnly);
                (X509Certificate2 certificadoEnvio, string msgVencimento) = CertUtils.ObterCertificado(cnpj_certificado, store, false);
                (engServicoRetorno, xmlRetorno) = EnviarEventoSefaz(url_envio, empresa, xml_conteudo, chaveAcesso, certificadoEnvio);
                if (!engServicoRetorno.Sucesso)
                {
                    throw new ArgumentException(engServicoRetorno.MensagemRetorno);
                }
                store.Close();
            }
            // Rewrites the signed event under the access key once sending has succeeded.
            GravarXML(chaveAcesso, xml_conteudo);
            XmlDocument documento = new XmlDocument();
            documento.LoadXml(xmlRetorno);
            XmlNode infCstat = null;
            XmlNode infxMotivo = null;
            XmlNode infprotEventoProtocolo = null;
            XmlNode datahoraEvento = null;
            // Only children of infEvento elements are read. If several infEvento elements exist,
            // the last value found wins for each field, and fields absent from the response stay
            // null.
            foreach (XmlNode node in documento.GetElementsByTagName("infEvento"))
            {
                foreach (XmlNode child in node.ChildNodes)
                {
                    switch (child.Name)
                    {
                        case "cStat":
                            infCstat = child;
                            break;
                        case "xMotivo":
                            infxMotivo = child;
                            break;
                        case "nProt":
                            infprotEventoProtocolo = child;
                            break;
                        case "dhRegEvento":
                            datahoraEvento = child;
                            break;
                    }
                }
            }
            // Any cStat other than 135, 136 or 155 aborts before the ERP is told anything. This
            // includes a null cStat, which happens when no infEvento came back.
            if (infCstat?.InnerText != "135" && infCstat?.InnerText != "136" && infCstat?.InnerText != "155")
            {
                // Sem infEvento (lote rejeitado), o motivo é o do lote
                throw new ArgumentException(infxMotivo?.InnerText ?? documento.GetElementsByTagName("xMotivo")[0]?.InnerText);
            }
            // EmpacotarEventoNfe gets both the signed event and the response. Its output is saved
            // with the "-ret" suffix and sent to the ERP, in Base64, as xmlcanc.
            xmlRetorno = CertUtils.EmpacotarEventoNfe(xml_conteudo, xmlRetorno);
            GravarXML(chaveAcesso + "-ret", xmlRetorno);
            xmlRetorno = Convert.ToBase64String(Encoding.UTF8.GetBytes(xmlRetorno));
            rotina = "ErpNotaFiscal;CancelarNFe";
            pars = new NameValueCollection();
            pars["nfe_id"] = nfe_id.ToString();
            pars["nft_id"] = nft_id.ToString();
            pars["xmlcanc"] = xmlRetorno;
            // nProt and dhRegEvento are passed exactly as found, so they are null if the response
            // lacked them.
            pars["nfe_protocolo"] = infprotEventoProtocolo?.InnerText;
            pars["nfe_motivo_cancelamento"] = justificativa;
            pars["nfe_data_cancelamento"] = datahoraEvento?.InnerText;
            engServicoRetorno = servico.Execute(urlWeltelin,
                                                rotina,
                                                empresa,
                                                eng_session_id,
                                                pars);
            if (!engServicoRetorno.Sucesso)
            {
                throw new ArgumentException(engServicoRetorno.MensagemRetorno);
            }
            return engServicoRetorno;

        }
        /// <summary>
        /// Wraps CertUtils.AssinarXml, which works on Base64 text: the XML is encoded as UTF-8
        /// Base64, signed on infEvento with the access key, then decoded back. A false result gives
        /// Sucesso false and an empty string instead of throwing.
        /// </summary>
        public (EngServicoRetorno, string) AssinarXml(string xmlConteudo,
                                                      string chaveAcesso,
                                                      X509Certificate2 certificadoAssinatura)
        {
            EngServicoRetorno engServicoRetorno = new EngServicoRetorno();
            bool result = false;
            string xmlConteudoB64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(xmlConteudo));
            (result, xmlConteudoB64) = CertUtils.AssinarXml(xmlConteudoB64, certificadoAssinatura, "infEvento", chaveAcesso);
            if (!result)
            {
                engServicoRetorno.Sucesso = false;
                engServicoRetorno.MensagemRetorno = "Erro ao assinar o XML da Nfe.";
                return (engServicoRetorno, string.Empty);
            }
            xmlConteudo = Encoding.UTF8.GetString(Convert.FromBase64String(xmlConteudoB64));
            return (engServicoRetorno, xmlConteudo);
        }

        /// <summary>
        /// Builds a SOAP 1.2 envelope around the signed event, posts it to urlEnvio with the
        /// certificate and returns the raw response text. Only HttpRequestException becomes a
        /// Sucesso false result; other exceptions propagate up to Executar.
        /// </summary>
        public (EngServicoRetorno, string) EnviarEventoSefaz(string urlEnvio,
                                                             int empresa,
                                                             string xmlConteudo,
                                                             string chaveAcesso,
                                                             X509Certificate2 certificado)
        {
            EngServicoRetorno engServicoRetorno = new EngServicoRetorno();
            // ServicePointManager is process-wide, so this TLS 1.2 / 1.3 setting also applies to
            // every later request in the process.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;

            // Char 65279 is U+FEFF, the byte-order mark, and a leading one is dropped so the
            // content starts at the XML itself. An empty string throws IndexOutOfRangeException
            // here.
            if (xmlConteudo[0] == 65279) { xmlConteudo = xmlConteudo.Substring(1); }
            GravarXML(chaveAcesso, xmlConteudo);

            string stringDados = string.Empty;

            MemoryStream xml = new System.IO.MemoryStream();
            string actionNamespace = "http://www.portalfiscal.inf.br/nfe/wsdl/NFeRecepcaoEvento4";
            string result = string.Empty;
            // With the next statement, the bare version declaration is first rewritten to its
            // utf-8 form and then removed along with the other forms. The event is written raw
            // inside nfeDadosMsg, where a declaration would not be well-formed.
            xmlConteudo = xmlConteudo.Replace("<?xml version=\"1.0\"?>", "<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            xmlConteudo = xmlConteudo.Replace("<?xml version=\"1.0\"?>\r\n", string.Empty)
                                     .Replace("<?xml version=\"1.0\"?>", string.Empty)
                                     .Replace("<?xml version=\"1.0\" encoding=\"utf-8\"?>", string.Empty);

            try
            {
                // The writer emits the UTF-8 preamble and declaration. nfeDadosMsg receives the
                // web-service namespace as its default namespace.
                using (XmlTextWriter textWriter = new XmlTextWriter(xml, Encoding.UTF8))
                {

                    textWriter.WriteStartDocument();
                    textWriter.WriteStartElement("soap:Envelope");
                    textWriter.WriteAttributeString("xmlns:soap", "http://www.w3.org/2003/05/soap-envelope");
                    textWriter.WriteAttributeString("xmlns:xsi", "http://www.w3.org/2001/XMLSchema-instance");
                    textWriter.WriteAttributeString("xmlns:xsd", "http://www.w3.org/2001/XMLSchema");

                    textWriter.WriteStartElement("soap:Header");
                    textWriter.WriteEndElement();

                    textWriter.WriteStartElement("soap:Body");
                    textWriter.WriteStartElement("nfeDadosMsg");
                    textWriter.WriteAttributeString("xmlns", actionNamespace);
                    // WriteRaw neither escapes nor checks its input, so xmlConteudo must already
                    // be well-formed XML.
                    textWriter.WriteRaw(xmlConteudo);
                    textWriter.WriteEndElement();
                    textWriter.WriteEndElement();

                    textWriter.WriteEndDocument();
                    textWriter.Flush();

                    // Nothing is read until after the Seek, which is needed because writing leaves
                    // the stream at its end. Preamble detection keeps the BOM out of stringDados.
                    StreamReader textReader = new StreamReader(xml, Encoding.UTF8, true);
                    xml.Seek(0, SeekOrigin.Begin);
                    stringDados += textReader.ReadToEnd();
                }
                Serilog.Log.Debug("Enviando evento de cancelamento para SEFAZ: {0}", stringDados);
                // SoapRequest gets the action namespace and the SOAP 1.2 content type along with
                // empresa and the certificate.
                result = CertUtils.SoapRequest(empresa, urlEnvio, stringDados, certificado, actionNamespace, "application/soap+xml");
                Serilog.Log.Debug("Resposta da SEFAZ para evento de cancelamento: {0}", result);
            }
            catch (System.Net.Http.HttpRequestException ex)
            {
                // An HTTP failure is returned rather than thrown; EnviarEvento then turns it into
                // an ArgumentException.
                engServicoRetorno.Sucesso = false;
                engServicoRetorno.MensagemRetorno = "Erro ao enviar NFe: " + ex.Message;
                Serilog.Log.Error(ex, "Erro ao enviar NFe: {0}", ex.Message);
                return (engServicoRetorno, string.Empty);
            }
            return (engServicoRetorno, result);
        }

        /// <summary>
        /// Parses hyphen-separated hex pairs, for example "4F-4B", which gives bytes 0x4F and 0x4B
        /// and decodes as "OK". A piece that is not valid hex throws FormatException.
        /// </summary>
        private byte[] ConverterBytes(string Parametros)
        {
            string[] bytes = Parametros.Split('-');
            List<byte> Retorno = new List<byte>();
            foreach (string strHex in bytes)
            {
                Retorno.Add(Convert.ToByte(strHex, 16));
            }
            return Retorno.ToArray();
        }

        /// <summary>
        /// Saves the content as the given name plus ".xml" in the "Weltelin Erp\NFe" folder under
        /// the personal folder, creating the folder on first use. A file with the same name is
        /// overwritten.
        /// </summary>
        private void GravarXML(string chaveAcesso,
                               string xmlConteudo)
        {
            var arquivoSaida = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                                                                     "Weltelin Erp", "NFe");
            if (!Directory.Exists(arquivoSaida))
            {
                Directory.CreateDirectory(arquivoSaida);
            }
            File.WriteAllText(Path.Combine(arquivoSaida, chaveAcesso + ".xml"), xmlConteudo);

        }

    }
}
