/*
 * Runs an NF-e event round trip for one invoice id. It asks the ERP service for the event data,
 * signs the event XML with a certificate from the current user's store, and posts it in a SOAP 1.2
 * envelope to the URL the ERP returned. It then checks the event status in the reply and reports
 * the signed XML and the reply back to the ERP. Executar is the entry point and turns any
 * exception into text starting with "ERRO: ". Snapshots of the XML are written to disk under the
 * event id along the way, each one overwriting the previous.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using System.Linq;
using System.Security.Cryptography;
using Weltelin.ERP.NFE.Starter;
using Serilog;

namespace Weltelin.ERP.NFE.Starter
{
    internal class EmitirEventoNfe : IOperacaoWeltelinRest
    {
        /// <summary>
        /// Reads nft_id, usuario, eng_session_id and empresa from Pars; a missing or non-numeric
        /// nft_id or empresa throws and is reported through the catch below. On success, the reply
        /// is the xMotivo text that EnviarEvento returns.
        /// </summary>
        public byte[] Executar(string UrlWeltelin, NameValueCollection Pars)
        {
            var msgProcessamento = "OK";
            try
            {
                // Recupera os parâmetros recebidos
                var nft_id = Convert.ToInt64(Pars["nft_id"]);
                var usuario = Pars["usuario"];
                var eng_session_id = Pars["eng_session_id"];
                var empresa = Convert.ToInt32(Pars["empresa"]);
                var result = EnviarEvento(UrlWeltelin, empresa, nft_id, usuario, eng_session_id);
                if (result.Sucesso)
                {
                    msgProcessamento = result.MensagemRetorno;
                }
            }
            catch (Exception ex)
            {
                // Unwraps up to five levels of InnerException, so the reported message is the
                // deepest cause within that depth. For example, an AggregateException from a
                // blocked send that wraps an HttpRequestException reports the inner exception's
                // message.
                if (ex.InnerException != null) ex = ex.InnerException;
                if (ex.InnerException != null) ex = ex.InnerException;
                if (ex.InnerException != null) ex = ex.InnerException;
                if (ex.InnerException != null) ex = ex.InnerException;
                if (ex.InnerException != null) ex = ex.InnerException;
                msgProcessamento = ex.Message;
                Log.Error(ex, "Erro ao emitir evento NFe: {0}", ex.Message);
                // Retorna o erro para o ERP
                return Encoding.UTF8.GetBytes("ERRO: " + msgProcessamento);
            }
            return Encoding.UTF8.GetBytes(msgProcessamento);
        }

        /// <summary>
        /// Uses the ERP twice with the same session. The first operation returns the event data,
        /// and the second stores the signed XML and the reply. Any step that fails throws
        /// ArgumentException with the reason, so a returned value always means the event was
        /// accepted and the ERP accepted the result.
        /// </summary>
        private EngServicoRetorno EnviarEvento(string urlWeltelin, int empresa, long nft_id, string usuario, string eng_session_id)
        {
            var ret = new EngServicoRetorno();
            var service = EngServicoFactory.Create();
            var p = new NameValueCollection();
            p["nft_id"] = nft_id.ToString();
            p["usuario"] = usuario;
            var operacao = "ErpNotaFiscalEmitidaEvento;EmitirA3";
            ret = service.Execute(urlWeltelin, operacao, empresa, eng_session_id, p);
            if (!ret.Sucesso)
            {
                throw new System.ArgumentException(ret.MensagemRetorno);
            }
            // The reply is "url;cnpj;id;base64 xml;tag". Fields beyond the fifth are ignored, and
            // Base64 never contains ';', so the XML field cannot split the reply further.
            var dadosRetorno = ret.MensagemRetorno.Split(';');
            if (dadosRetorno.Length < 5)
            {
                throw new System.ArgumentException("Dados da NFE não foram recebidos corretamente do ERP");
            }

            string urlEnvioEvento = dadosRetorno[0];
            string cnpjCertificado = dadosRetorno[1];
            string chaveAcesso = dadosRetorno[2];
            // The id in dadosRetorno[2] names the saved files and is passed as the Id reference
            // when signing.
            string xmlConteudo = Encoding.UTF8.GetString(Convert.FromBase64String(dadosRetorno[3]));
            string tagAssinar = dadosRetorno[4];
            var xmlRetornoEventoSefaz = String.Empty;

            GravarXML(chaveAcesso, xmlConteudo);

            // The first lookup passes avisarVencimento true, so the expiry warning dialog appears
            // only once. The second lookup, used for the TLS client certificate, applies the same
            // matching rule without the dialog.
            using (var store = new X509Store("MY", StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.OpenExistingOnly);
                (var certificadoAssinaturaA3, _) = CertUtils.ObterCertificado(cnpjCertificado, store, true);
                (ret, xmlConteudo) = AssinarXml(xmlConteudo, chaveAcesso, certificadoAssinaturaA3);

                if (!ret.Sucesso)
                {
                    throw new System.ArgumentException(ret.MensagemRetorno);
                }
                store.Close();
            }

            using (var store = new X509Store("MY", StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.OpenExistingOnly);
                (var certificadoCliente, _ ) = CertUtils.ObterCertificado(cnpjCertificado, store);
                (ret, xmlRetornoEventoSefaz) = EnviarEventoSefaz(urlEnvioEvento, empresa, xmlConteudo, chaveAcesso, certificadoCliente);
                if (!ret.Sucesso)
                {
                    store.Close();
                    throw new System.ArgumentException(ret.MensagemRetorno);
                }
                store.Close();
            }

            GravarXML(chaveAcesso, xmlConteudo);

            //Envia o retorno do evento para o ERP
            var xDocRetorno = new XmlDocument();
            // LoadXml throws if the reply is empty or not XML, which Executar then reports as an
            // error.
            xDocRetorno.LoadXml(xmlRetornoEventoSefaz);

            XmlNode cStat = null, xMotivo = null, nProt = null, dhRegEvento = null;
            // When several infEvento elements are present, the values from the last one win.
            foreach (XmlNode node in xDocRetorno.GetElementsByTagName("infEvento"))
            {
                foreach (XmlNode child in node.ChildNodes)
                {
                    switch (child.Name)
                    {
                        case "cStat":
                            cStat = child;
                            break;
                        case "xMotivo":
                            xMotivo = child;
                            break;
                        case "nProt":
                            nProt = child;
                            break;
                        case "dhRegEvento":
                            dhRegEvento = child;
                            break;
                    }
                }
            }
            //Valores aceitos do XMOTIVO 135 Evento registrado e vinculado a NF-e, 136 Evento registrado, mas não vinculado a NF-e e 155 Cancelamento Homologado fora de Prazo
            if (cStat?.InnerText != "135" && cStat?.InnerText != "136" && cStat?.InnerText != "155")
            {
                // Sem infEvento (lote rejeitado), o motivo é o do lote
                throw new System.ArgumentException(xMotivo?.InnerText ?? xDocRetorno.GetElementsByTagName("xMotivo")[0]?.InnerText);
            }

            // After acceptance, the signed request is saved again, and the SEFAZ reply is saved
            // beside it as "{id}-ret.xml".
            GravarXML(chaveAcesso, xmlConteudo);
            GravarXML(chaveAcesso + "-ret", xmlRetornoEventoSefaz);

            // Envia para o ERP
            operacao = "ErpNotaFiscalEmitidaEvento;TratarEnvioA3";
            p = new NameValueCollection();
            p["nft_id"] = nft_id.ToString();
            p["id_evento"] = chaveAcesso;
            // Both XML texts travel as Base64 of UTF-8, matching the encoding used for the ERP's
            // own XML field.
            p["xml_conteudo"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(xmlConteudo));
            p["xml_retorno"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(xmlRetornoEventoSefaz));
            ret = service.Execute(urlWeltelin, operacao, empresa, eng_session_id, p);
            if (!ret.Sucesso)
            {
                throw new System.ArgumentException(ret.MensagemRetorno);
            }
            // The caller's success message is the event's xMotivo text, not the ERP's reply.
            ret.MensagemRetorno = xMotivo?.InnerText;
            return ret;
        }

        /// <summary>
        /// Signs the first infEvento element, with chaveAcesso as the "#id" reference, so
        /// chaveAcesso must equal that element's Id attribute. The Base64 round trip only adapts
        /// the text to CertUtils.AssinarXml.
        /// </summary>
        public (EngServicoRetorno, string) AssinarXml(string xmlConteudo, string chaveAcesso, X509Certificate2 certificadoAssinatura)
        {
            var ret = new EngServicoRetorno();
            bool ok = false;
            var xmlb64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(xmlConteudo));
            (ok, xmlb64) = CertUtils.AssinarXml(xmlb64, certificadoAssinatura, "infEvento", chaveAcesso);
            if (!ok)
            {
                ret.Sucesso = false;
                ret.MensagemRetorno = "Erro ao assinar o XML da Nfe.";
                return (ret, string.Empty);
            }
            xmlConteudo = Encoding.UTF8.GetString(Convert.FromBase64String(xmlb64));
            return (ret,  xmlConteudo);
        }

        public (EngServicoRetorno, string) EnviarEventoSefaz(string urlEnvio, int empresa, string xmlConteudo, string chaveAcesso, X509Certificate2 certificado)
        {
            var ret = new EngServicoRetorno();

            // ServicePointManager.SecurityProtocol is process-wide, so this assignment also
            // affects other requests made through it.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
            // Remover o processing instruction (caso exista)
            if (xmlConteudo[0] == 65279)
            {
                xmlConteudo = xmlConteudo.Substring(1);
            }
            GravarXML(chaveAcesso, xmlConteudo);
            var envelope = String.Empty;
            var xmlStream = new MemoryStream();
            var nameSpace = "http://www.portalfiscal.inf.br/nfe/wsdl/NFeRecepcaoEvento4";
            String cadeiaRequest = string.Empty;
            // The first replace normalizes the bare declaration, and the chain below then removes
            // all three listed forms. Only those exact spellings are stripped; a declaration
            // written any other way would remain inside the envelope.
            xmlConteudo = xmlConteudo.Replace("<?xml version=\"1.0\"?>", "<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            xmlConteudo = xmlConteudo
                .Replace("<?xml version=\"1.0\"?>\r\n", string.Empty)
                .Replace("<?xml version=\"1.0\"?>", string.Empty)
                .Replace("<?xml version=\"1.0\" encoding=\"utf-8\"?>", string.Empty);

            // WriteRaw inserts the event XML without escaping. The content must therefore be a
            // well-formed fragment with no declaration of its own, or the envelope becomes invalid
            // XML.
            using (var xmlTextWriter = new XmlTextWriter(xmlStream, Encoding.UTF8))
            {
                xmlTextWriter.WriteStartDocument();
                xmlTextWriter.WriteStartElement("soap:Envelope");
                xmlTextWriter.WriteAttributeString("xmlns:soap", "http://www.w3.org/2003/05/soap-envelope");
                xmlTextWriter.WriteAttributeString("xmlns:xsi", "http://www.w3.org/2001/XMLSchema-instance");
                xmlTextWriter.WriteAttributeString("xmlns:xsd", "http://www.w3.org/2001/XMLSchema");
                xmlTextWriter.WriteStartElement("soap:Header");
                xmlTextWriter.WriteEndElement();
                xmlTextWriter.WriteStartElement("soap:Body");
                xmlTextWriter.WriteStartElement("nfeDadosMsg");
                xmlTextWriter.WriteAttributeString("xmlns", nameSpace);
                xmlTextWriter.WriteRaw(xmlConteudo);
                xmlTextWriter.WriteEndElement();
                xmlTextWriter.WriteEndElement();
                xmlTextWriter.WriteEndDocument();
                xmlTextWriter.Flush();
                // The reader is created with byte-order-mark detection so that a preamble written
                // by the writer does not end up in the request string. The Seek is needed because
                // writing leaves the stream positioned at its end.
                StreamReader reader = new StreamReader(xmlStream, Encoding.UTF8, true);
                xmlStream.Seek(0, SeekOrigin.Begin);
                cadeiaRequest += reader.ReadToEnd();
            }

            try
            {
                Serilog.Log.Debug("Enviando evento NFe para SEFAZ: {0}", cadeiaRequest);
                // The service namespace doubles as the SOAPAction value. Only an
                // HttpRequestException, such as a non-success status, is turned into a failed
                // result here; any other exception, including AggregateException from a failed
                // send, propagates to Executar.
                string resultado = CertUtils.SoapRequest(empresa, urlEnvio, cadeiaRequest, certificado, nameSpace, "application/soap+xml");
                Serilog.Log.Debug("Resposta SEFAZ para evento NFe: {0}", resultado);
                return (ret, resultado);
            }
            catch (HttpRequestException ex)
            {
                ret.Sucesso = false;
                ret.MensagemRetorno = "Erro ao enviar NFe: " + ex.Message;
                Serilog.Log.Error(ex, "Erro ao enviar NFe: {0}", ex.Message);
                return (ret, string.Empty);
            }
        }

        /// <summary>
        /// Parses hyphen-separated hex pairs, such as "0A-FF", into {0x0A, 0xFF}; any pair that is
        /// not hex throws FormatException.
        /// </summary>
        byte[] ConverterBytes(string Parametros)
        {
            var hexArray = Parametros.Split('-');
            var bytes = new List<byte>();
            foreach (var hex in hexArray)
            {
                bytes.Add(Convert.ToByte(hex, 16));
            }
            return bytes.ToArray();
        }

        /// <summary>
        /// Writes to a fixed subfolder of the user's Personal folder, creating any missing
        /// directories. WriteAllText overwrites an existing file, so each call under the same id
        /// replaces the earlier snapshot.
        /// </summary>
        void GravarXML(string chaveAcesso, string xmlConteudo)
        {
            // Pega o caminho da pasta meus documentos concatena Weltelin Erp
            var pathMeusDocumentos = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Weltelin Erp", "NFe");
            // Valida se o caminho já existe

            if (!Directory.Exists(pathMeusDocumentos))
            {
                // Cria
                Directory.CreateDirectory(pathMeusDocumentos);
            }
            var path = Path.Combine(pathMeusDocumentos, $"{chaveAcesso}.xml");
            File.WriteAllText(path, xmlConteudo);
        }
    }
}
