/*
 * Issues a transport manifest. EnviarMDFe asks the ERP routine EmitirA3 for the manifest XML and
 * its signing data, and AssinarMdfeXml signs it on infMDFe. EnviarMdfe then gzip-compresses the
 * XML and posts it to the synchronous reception service. The signed XML and the Base64 response go
 * back to the ERP routine TratarEnvioA3. The XML stays Base64 throughout EnviarMDFe; only
 * EnviarMdfe decodes it. The reception response is not inspected here, only forwarded, and
 * failures reach callers as an "ERRO: " reply from Executar.
 */
using Weltelin.ERP.NFE.Starter;
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Weltelin.ERP.NFE.Starter
{
    internal class EmitirMDFe : IOperacaoWeltelinRest
    {
        /// <summary>
        /// A non-numeric mdf_id or empresa throws inside the try, while a missing one converts to
        /// 0. On success the reply is the message of TratarEnvioA3.
        /// </summary>
        public byte[] Executar(string UrlWeltelin, NameValueCollection Pars)
        {
            string sRetorno = "OK";
            try
            {
                long mdf_id = Convert.ToInt64(Pars["mdf_id"]);
                string usuario = Pars["usuario"];
                string eng_session_id = Pars["eng_session_id"];
                int empresa = Convert.ToInt32(Pars["empresa"]);
                EngServicoRetorno engServicoRetorno = EnviarMDFe(UrlWeltelin, empresa, mdf_id, usuario, eng_session_id);
                if (engServicoRetorno.Sucesso)
                {
                    sRetorno = engServicoRetorno.MensagemRetorno;
                }
            }
            catch (Exception exc)
            {
                // Unwraps up to five levels of InnerException, so the innermost message within
                // that depth is the one reported.
                if (exc.InnerException != null) exc = exc.InnerException;
                if (exc.InnerException != null) exc = exc.InnerException;
                if (exc.InnerException != null) exc = exc.InnerException;
                if (exc.InnerException != null) exc = exc.InnerException;
                if (exc.InnerException != null) exc = exc.InnerException;

                sRetorno = exc.Message;
                Serilog.Log.Error(exc, "Erro ao emitir MDFe: {0}", exc.Message);
                return Encoding.UTF8.GetBytes("ERRO: " + sRetorno);
            }
            return Encoding.UTF8.GetBytes(sRetorno);
        }

        /// <summary>
        /// Returns only after TratarEnvioA3 succeeds; every earlier failure throws
        /// ArgumentException.
        /// </summary>
        private static EngServicoRetorno EnviarMDFe(string urlWeltelin,
                                                    int empresa,
                                                    long mdf_id,
                                                    string usuario,
                                                    string eng_session_id)
        {
            EngServicoRetorno engServicoRetorno = new EngServicoRetorno();
            string xml_conteudo = "";
            string chaveAcesso = "";

            IEngServicoCliente servico = EngServicoFactory.Create();
            NameValueCollection pars = new NameValueCollection();
            pars["mdf_id"] = mdf_id.ToString();
            pars["usuario"] = usuario;
            string rotina = "ErpManifestoDocumentoFiscal;EmitirA3";
            engServicoRetorno = servico.Execute(urlWeltelin,
                                                rotina,
                                                empresa,
                                                eng_session_id,
                                                pars);
            if (!engServicoRetorno.Sucesso)
            {
                throw new ArgumentException(engServicoRetorno.MensagemRetorno);
            }

            // This reply is plain semicolon-separated text, not hex: configuration type,
            // certificate CNPJ, access key and Base64 XML. Base64 contains no semicolons, so the
            // split cannot break the XML. Fewer than four fields throws IndexOutOfRangeException.
            string[] dados = engServicoRetorno.MensagemRetorno.Split(';');
            int configuracao_tp = Convert.ToInt32(dados[0]);
            string cnpj_certificado = dados[1];
            chaveAcesso = dados[2];
            xml_conteudo = dados[3];
            // As in cancellation, ObterCertificado gets true for the signing certificate and false
            // for the one used to send.
            using (X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.OpenExistingOnly);
                (X509Certificate2 certificadoAssinatura, string msgVencimento) = CertUtils.ObterCertificado(cnpj_certificado, store, true);
                (engServicoRetorno, xml_conteudo) = AssinarMdfeXml(xml_conteudo, chaveAcesso, certificadoAssinatura);
                if (!engServicoRetorno.Sucesso)
                {
                    store.Close();
                    throw new ArgumentException(engServicoRetorno.MensagemRetorno);
                }
                store.Close();
            }
            using (X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.OpenExistingOnly);
                (X509Certificate2 certificadoEnvio, string msgVencimento) = CertUtils.ObterCertificado(cnpj_certificado, store, false);
                string xmlRetorno = string.Empty;
                (engServicoRetorno, xmlRetorno) = EnviarMdfe(configuracao_tp, empresa, xml_conteudo, chaveAcesso, certificadoEnvio);
                if (!engServicoRetorno.Sucesso)
                {
                    store.Close();
                    throw new ArgumentException(engServicoRetorno.MensagemRetorno);
                }
                // Only the response is encoded here; xml_conteudo is already the signed Base64
                // returned by AssinarMdfeXml.
                xmlRetorno = Convert.ToBase64String(Encoding.UTF8.GetBytes(xmlRetorno));
                rotina = "ErpManifestoDocumentoFiscal;TratarEnvioA3";
                pars = new NameValueCollection();
                pars["mdf_id"] = mdf_id.ToString();
                pars["xml_conteudo"] = xml_conteudo;
                pars["xml_retorno"] = xmlRetorno;
                engServicoRetorno = servico.Execute(urlWeltelin,
                                                    rotina,
                                                    empresa,
                                                    eng_session_id,
                                                    pars);
                if (!engServicoRetorno.Sucesso)
                {
                    store.Close();
                    throw new ArgumentException(engServicoRetorno.MensagemRetorno);
                }
                store.Close();
            }

            return engServicoRetorno;
        }

        /// <summary>
        /// Unlike the NF-e signer, this one takes and returns Base64 directly, signing the infMDFe
        /// element. On failure it returns Sucesso false and an empty string.
        /// </summary>
        public static (EngServicoRetorno, string) AssinarMdfeXml(string xmlConteudoB64,
                                                                 string chaveAcesso,
                                                                 X509Certificate2 certificadoAssinatura)
        {
            EngServicoRetorno engServicoRetorno = new EngServicoRetorno();
            bool result = false;
            (result, xmlConteudoB64) = CertUtils.AssinarXml(xmlConteudoB64, certificadoAssinatura, "infMDFe", chaveAcesso);
            if (!result)
            {
                engServicoRetorno.Sucesso = false;
                engServicoRetorno.MensagemRetorno = "Erro ao assinar o XML do MDFe.";
                return (engServicoRetorno, string.Empty);
            }
            return (engServicoRetorno, xmlConteudoB64);
        }

        /// <summary>
        /// Decodes the signed XML, saves a copy, picks the URL, then wraps the compressed document
        /// in a SOAP 1.2 envelope and posts it. Only HttpRequestException becomes a Sucesso false
        /// result.
        /// </summary>
        public static (EngServicoRetorno, string) EnviarMdfe(int configuracaoTp,
                                                             int empresa,
                                                             string xmlConteudo,
                                                             string chaveAcesso,
                                                             X509Certificate2 certificado)
        {
            EngServicoRetorno engServicoRetorno = new EngServicoRetorno();
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
            // Invalid Base64 throws FormatException here, outside the try, so it reaches Executar
            // directly.
            xmlConteudo = Encoding.UTF8.GetString(Convert.FromBase64String(xmlConteudo));
            if (xmlConteudo[0] == 65279) { xmlConteudo = xmlConteudo.Substring(1); }
            string tempFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Weltelin Erp", "MDFe");
            if (!Directory.Exists(tempFolder))
            {
                Directory.CreateDirectory(tempFolder);
            }
            // The file is named "mdfe-" plus the access key and is overwritten on each send for
            // the same key.
            File.WriteAllText(Path.Combine(tempFolder, "mdfe-" + chaveAcesso + ".xml"), xmlConteudo);
            string Url_Envio = "https://mdfe.svrs.rs.gov.br/ws/MDFeRecepcaoSinc/MDFeRecepcaoSinc.asmx";
            // configuracaoTp 17672 selects the alternate host and any other value keeps the
            // default. An appSettings entry named MDFeRecepcaoSinc overrides both.
            if (configuracaoTp == 17672) Url_Envio = "https://mdfe-homologacao.svrs.rs.gov.br/ws/MDFeRecepcaoSinc/MDFeRecepcaoSinc.asmx";
            Url_Envio = System.Configuration.ConfigurationManager.AppSettings["MDFeRecepcaoSinc"] ?? Url_Envio;
            string stringDados = string.Empty;
            MemoryStream xml = new System.IO.MemoryStream();
            string actionNamespace = "http://www.portalfiscal.inf.br/mdfe/wsdl/MDFeRecepcaoSinc";
            string result = string.Empty;
            // The declaration is kept and rewritten to name utf-8, unlike the NF-e path, because
            // this document travels compressed inside the body rather than as raw XML.
            xmlConteudo = xmlConteudo.Replace("<?xml version=\"1.0\"?>", "<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            // GZip output is Base64-encoded, so the text passed to WriteRaw contains no characters
            // that XML would need escaped.
            var dadosMDFe = Convert.ToBase64String(CertUtils.GZipCompress(xmlConteudo));

            try
            {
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
                    textWriter.WriteStartElement("mdfeDadosMsg");
                    textWriter.WriteAttributeString("xmlns", actionNamespace);
                    textWriter.WriteRaw(dadosMDFe);
                    textWriter.WriteEndElement();
                    textWriter.WriteEndElement();

                    textWriter.WriteEndDocument();
                    textWriter.Flush();

                    // Reading starts only after the rewind, since writing leaves the stream at its
                    // end.
                    StreamReader textReader = new StreamReader(xml, Encoding.UTF8, true);
                    xml.Seek(0, SeekOrigin.Begin);
                    stringDados += textReader.ReadToEnd();
                }
                Serilog.Log.Debug("Enviando MDFe para {0} com chave de acesso {1}", Url_Envio, chaveAcesso);
                result = CertUtils.SoapRequest(empresa, Url_Envio, stringDados, certificado, actionNamespace, "application/soap+xml");
                Serilog.Log.Debug("Resposta recebida para MDFe com chave de acesso {0}: {1}", chaveAcesso, result);
            }
            catch (System.Net.Http.HttpRequestException ex)
            {
                // An HTTP failure comes back as Sucesso false, and EnviarMDFe turns it into an
                // ArgumentException.
                engServicoRetorno.Sucesso = false;
                engServicoRetorno.MensagemRetorno = "Erro ao enviar MDFe: " + ex.Message;
                Serilog.Log.Error(ex, "Erro ao enviar MDFe: {0}", ex.Message);
                return (engServicoRetorno, string.Empty);
            }
            return (engServicoRetorno, result);
        }
    }
}
