/*
 * Issues a service invoice in four stages: fetch the invoice data from the engine service, sign
 * it, send it to the tax authority, and record the result back through the engine. Executar reads
 * the request parameters and calls EnviarNfse, which runs these steps in order. The engine calls
 * go through an IEngServicoCliente. Layout "100" uses AssinarNfseXml, EnviarNfseNacional and
 * TratarRetornoSefin, while layout "101" uses AssinarNfseXml, EnviarNfsePMSP and
 * TratarRetornoPMSP. Each stage throws an ArgumentException on failure, so later stages run only
 * after earlier ones succeed, and Executar turns any exception into an "ERRO: " reply. GravarXML
 * saves intermediate XML to disk along the way.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Xml;
using Serilog;

namespace Weltelin.ERP.NFE.Starter
{
    /// <summary>
    /// Classe responsável por emitir as NFSes
    /// </summary>
    class EmitirNFSe : IOperacaoWeltelinRest
    {
        /// <summary>
        /// Returns UTF-8 bytes: on success, the status text that EnviarNfse puts in
        /// MensagemRetorno; on any exception, "ERRO: " followed by the unwrapped message.
        /// </summary>
        public byte[] Executar(string UrlWeltelin, NameValueCollection Pars)
        {
            string retorno = "OK";

            try
            {
                // Convert.ToInt64 and Convert.ToInt32 return 0 for a null string, so a missing
                // vda_id or empresa key becomes 0 instead of failing here.
                long vda_id = Convert.ToInt64(Pars["vda_id"]);
                string usuario = Pars["usuario"];
                string eng_session_id = Pars["eng_session_id"];
                int empresa = Convert.ToInt32(Pars["empresa"]);

                EngServicoRetorno EngRetorno = EnviarNfse(UrlWeltelin, empresa, vda_id, usuario, eng_session_id);
                if (EngRetorno.Sucesso)
                {
                    retorno = EngRetorno.MensagemRetorno;
                }
            }
            catch (Exception ex)
            {
                // Steps down at most five InnerException levels, so the logged and returned text
                // comes from the deepest exception within that depth. For example, an
                // ArgumentException wrapping an XmlException reports the XmlException message.
                if (ex.InnerException != null) ex = ex.InnerException;
                if (ex.InnerException != null) ex = ex.InnerException;
                if (ex.InnerException != null) ex = ex.InnerException;
                if (ex.InnerException != null) ex = ex.InnerException;
                if (ex.InnerException != null) ex = ex.InnerException;

                retorno = ex.Message;
                Log.Error(ex, "Erro ao emitir NFSe: {0}", retorno);
                return Encoding.UTF8.GetBytes("ERRO: " + retorno);
            }

            return Encoding.UTF8.GetBytes(retorno);
        }

        /// <summary>
        /// Makes three engine calls on the same client: GerarNfse, then ValidarXmlNfseEmissao, then
        /// GravarProtocolo. Signing comes before validation and sending comes after it. The
        /// certificate store is opened and closed separately for each step that needs it.
        /// </summary>
        EngServicoRetorno EnviarNfse(string urlWeltelin, int empresa, long vda_id, string usuario, string eng_session_id)
        {
            EngServicoRetorno EngRetorno = new EngServicoRetorno();
            IEngServicoCliente engServicoCliente = EngServicoFactory.Create();

            //obtém xml da nfse
            NameValueCollection pars = new NameValueCollection();
            pars["vda_id"] = vda_id.ToString();
            pars["usuario"] = usuario;
            string servico = "ErpNotaFiscal;GerarNfse";
            // MensagemRetorno from GerarNfse is dash-separated hex, which ConverterBytes turns
            // back into UTF-8 text made of semicolon-separated fields.
            EngRetorno = engServicoCliente.Execute(urlWeltelin, servico, empresa, eng_session_id, pars);
            if (!EngRetorno.Sucesso)
            {
                throw new ArgumentException(EngRetorno.MensagemRetorno);
            }

            byte[] infoNfse = ConverterBytes(EngRetorno.MensagemRetorno);
            string mensagem = Encoding.UTF8.GetString(infoNfse);

            string[] mensagemSplit = mensagem.Split(';');
            // Indices 0 to 13 are read below, so at least 14 fields are required and any extra
            // fields are ignored. Fields 0 and 8 are hex-encoded again inside the list, so their
            // decoded text may contain semicolons without upsetting this split.
            if (mensagemSplit.Length < 14)
            {
                throw new ArgumentException("Dados da NFE não foram recebidos corretamente do ERP");
            }

            // The field positions are not sequential: the certificate identifier is field 9, the
            // layout is field 10 and tpAmbiente is field 13.
            string xmlRpsLote = Encoding.UTF8.GetString(ConverterBytes(mensagemSplit[0]));
            var idElemento = mensagemSplit[1];
            int nfe_id = Convert.ToInt32(mensagemSplit[2]);
            string urlEnvio = mensagemSplit[3];
            string certificado = mensagemSplit[9];
            string senhaCert = mensagemSplit[5];
            string versao = mensagemSplit[12];
            string acaoEnvio = mensagemSplit[6];
            string acaoRetorno = string.Empty;
            // Field 8 is decoded only when it is non-empty; otherwise acaoRetorno stays empty.
            if (!string.IsNullOrEmpty(mensagemSplit[8]))
            {
                acaoRetorno = Encoding.UTF8.GetString(ConverterBytes(mensagemSplit[8]));
            }
            string nfe_pre_id = mensagemSplit[4];
            string layout = mensagemSplit[10];
            string versaoString = mensagemSplit[11];
            string idCodigoIbge = mensagemSplit[7];
            string tpAmbiente = mensagemSplit[13];
            // All three GravarXML calls in this method use idElemento as the file name, so each
            // overwrites the previous copy and only the last saved state remains.
            GravarXML(idElemento, xmlRpsLote);

            //Assinar xml da nfse com certificado de pessoa jurídica e de pessoa física
            if (layout == "101")
            {
                // For layout "101", the base64 value of the first Assinatura element is decoded,
                // passed to CertUtils.AssinarHashPMSP with the certificate, re-encoded and written
                // back. This happens before the whole-document signature below, which then covers
                // the new value. If there is no Assinatura element, the [0] indexer returns null
                // and the InnerText access throws.
                using (X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
                {
                    store.Open(OpenFlags.OpenExistingOnly);
                    var certificadoPessoaJuridica = CertUtils.ObterCertificado(certificado, store, false).certificado;

                    XmlDocument xmlDocumentPJ = new XmlDocument();
                    // With whitespace not preserved, OuterXml produces a re-serialized text, and
                    // that text is what gets signed and sent next.
                    xmlDocumentPJ.PreserveWhitespace = false;
                    xmlDocumentPJ.LoadXml(xmlRpsLote);
                    var assinaturaContribuinte = xmlDocumentPJ.GetElementsByTagName("Assinatura")[0].InnerText;
                    byte[] assinaturaHashOriginal = Convert.FromBase64String(assinaturaContribuinte);
                    assinaturaHashOriginal = CertUtils.AssinarHashPMSP(assinaturaHashOriginal, certificadoPessoaJuridica);
                    if (!EngRetorno.Sucesso)
                    {
                        store.Close();
                        throw new ArgumentException(EngRetorno.MensagemRetorno);
                    }

                    store.Close();

                    assinaturaContribuinte = Convert.ToBase64String(assinaturaHashOriginal);

                    xmlDocumentPJ.GetElementsByTagName("Assinatura")[0].InnerText = assinaturaContribuinte;
                    xmlRpsLote = xmlDocumentPJ.OuterXml;
                }
            }

            using (X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.OpenExistingOnly);
                var cert = CertUtils.ObterCertificado(certificado, store, true).certificado;

                // Layout "100" signs the infDPS element with idElemento as its reference id, and
                // layout "101" signs PedidoEnvioLoteRPS with no id. Any other layout throws here,
                // before anything is validated or sent.
                switch (layout)
                {
                    case "100":
                        (EngRetorno, xmlRpsLote) = AssinarNfseXml(xmlRpsLote, "infDPS", idElemento, cert);
                        break;
                    case "101":
                        (EngRetorno, xmlRpsLote) = AssinarNfseXml(xmlRpsLote, "PedidoEnvioLoteRPS", string.Empty, cert);
                        break;
                    default:
                        throw new ArgumentException("Layout " + layout + " não suportado");
                }
                // AssinarNfseXml returns an empty XML string on failure, so this check has to run
                // before xmlRpsLote is used again.
                if (!EngRetorno.Sucesso)
                {
                    store.Close();
                    throw new ArgumentException(EngRetorno.MensagemRetorno);
                }

                store.Close();
            }

            GravarXML(idElemento, xmlRpsLote);

            //Validar xml gerado para verificar se está conforme o XSD da prefeitura
            servico = "ErpNotaFiscal;ValidarXmlNfseEmissao";
            pars = new NameValueCollection();
            pars["xml"] = xmlRpsLote;
            pars["Id"] = idElemento;
            pars["layout"] = layout;
            pars["versao"] = versao;

            // The signed XML, layout and versao go to the engine for validation, and a rejection
            // stops the process before transmission.
            EngRetorno = engServicoCliente.Execute(urlWeltelin, servico, empresa, eng_session_id, pars);
            if (!EngRetorno.Sucesso)
            {
                throw new ArgumentException(EngRetorno.MensagemRetorno);
            }

            string retorno = string.Empty;
            // Only the variable for the chosen layout is filled. For layout "100", retorno stays
            // empty; for layout "101", retornoNacional stays a new, unfilled response.
            NFSePostResponse retornoNacional = new NFSePostResponse();
            using (X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.OpenExistingOnly);
                var cert = CertUtils.ObterCertificado(certificado, store, false).certificado;

                switch (layout)
                {
                    case "100":
                        (EngRetorno, retornoNacional) = EnviarNfseNacional(urlEnvio, empresa, versao, xmlRpsLote, idElemento, acaoEnvio, cert);
                        break;
                    case "101":
                        (EngRetorno, retorno) = EnviarNfsePMSP(urlEnvio, empresa, versao, xmlRpsLote, idElemento, acaoEnvio, cert);
                        break;
                    default:
                        throw new ArgumentException("Layout " + layout + " não suportado");
                }
                if (!EngRetorno.Sucesso)
                {
                    store.Close();
                    throw new ArgumentException(EngRetorno.MensagemRetorno);
                }
                store.Close();
            }

            GravarXML(idElemento, xmlRpsLote);
            // For layout "100" this writes an empty "-ret" file, because retorno is still empty at
            // this point. TratarRetornoSefin later writes the decompressed reply under a name
            // built from the access key in the response.
            GravarXML(idElemento + "-ret", retorno);

            int codigo = 0;
            string codigoRetorno = string.Empty;
            int numeroNota = 0;
            string pi = string.Empty;
            // The authorization time comes from the local clock at this point, not from the reply.
            DateTime dataAutorizacao = DateTime.Now;
            string danfeImagem = string.Empty;

            switch (layout)
            {
                case "100":
                    (codigo, codigoRetorno, numeroNota, pi, idElemento, retorno) = TratarRetornoSefin(retornoNacional);
                    break;
                case "101":
                    (codigo, codigoRetorno, numeroNota, pi) = TratarRetornoPMSP(retorno);
                    break;
                default:
                    throw new ArgumentException("Layout " + layout + " não suportado");
            }

            // Only layout "100" downloads the DANFSe. For layout "101", danfeImagem stays empty,
            // and because Execute skips empty values, nfe_imagem_danfe is not sent at all.
            if (layout == "100")
            {
                //Aguarda 5s para garantir que a nota fiscal esteja disponível para Download
                Thread.Sleep(5000);

                using (X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
                {
                    store.Open(OpenFlags.OpenExistingOnly);
                    var cert = CertUtils.ObterCertificado(certificado, store, false).certificado;

                    danfeImagem = Utils.ObterDANFSe(tpAmbiente, idElemento, cert);
                    store.Close();
                }
            }

            //Grava Protocolo
            servico = "ErpNotaFiscal;GravarProtocolo";
            pars = new NameValueCollection();
            pars["nfe_id"] = nfe_id.ToString();
            pars["nfe_xml"] = xmlRpsLote;
            pars["nfe_situacao"] = codigo.ToString();
            pars["nfe_situacao_complemento"] = codigoRetorno;
            pars["nfe_protocolo"] = pi;
            pars["nfe_numero_nota_fiscal"] = numeroNota.ToString();
            pars["nfe_data_autorizacao"] = dataAutorizacao.ToString("yyyy-MM-dd HH:mm:ss");
            pars["nfe_chave_acesso"] = idElemento;
            pars["nfe_imagem_danfe"] = danfeImagem;
            
            // The protocol is recorded even when codigo is not 100, so a rejection is stored
            // before the exception below is thrown.
            EngRetorno = engServicoCliente.Execute(urlWeltelin, servico, empresa, eng_session_id, pars);
            if (!EngRetorno.Sucesso)
            {
                throw new ArgumentException(EngRetorno.MensagemRetorno);
            }

            // Compares the string form of codigo; for example, 100 becomes "100". Any other code
            // throws with codigoRetorno, which for layout "101" holds the accumulated error
            // descriptions.
            if (pars["nfe_situacao"] != "100")
            {
                throw new ArgumentException(pars["nfe_situacao_complemento"]);
            }

            // Replaces the engine's reply text with the authorization status text, which Executar
            // then returns to its caller.
            EngRetorno.MensagemRetorno = codigoRetorno;

            return EngRetorno;
        }

        /// <summary>
        /// Decodes NfseXmlGZipB64 from base64, decompresses it with gzip and reads it as UTF-8 XML.
        /// It is only reached after a successful send, so it always reports code 100 with a fixed
        /// text, and IdDps serves as the protocol.
        /// </summary>
        private (int codigo, string codigoRetorno, int numeroNota, string pi, string idElemento, string retorno) TratarRetornoSefin(NFSePostResponse retorno)
        {
            byte[] convertido = Convert.FromBase64String(retorno.NfseXmlGZipB64);
            byte[] convertidoDecoded = Utils.GZipDecompress(convertido);
            var nfseRetornoRaw = Encoding.UTF8.GetString(convertidoDecoded);
            var numeroPI = retorno.IdDps;
            var numeroIdElemento = retorno.ChaveAcesso;
            var numeroNota = 0;

            XmlDocument xmlRetornoLote = new XmlDocument();
            xmlRetornoLote.LoadXml(nfseRetornoRaw);

            foreach (XmlElement itemNFe in xmlRetornoLote.GetElementsByTagName("nNFSe"))
            {
                // Prefixing "0" turns empty text into 0; for example, "" becomes "0", which is 0,
                // and "123" becomes "0123", which is 123. With several nNFSe elements, the last
                // one wins.
                numeroNota = Convert.ToInt32("0" + itemNFe.InnerText);
            }

            GravarXML(numeroIdElemento + "-ret", nfseRetornoRaw);

            return (100, "Autorizado o uso da NF-e/NFS-e", numeroNota, numeroPI, numeroIdElemento, nfseRetornoRaw);
        }

        /// <summary>
        /// Turns the decoded reply into a status code, a message, the invoice number and the
        /// verification code. Text that cannot be parsed as XML is rethrown with a network-settings
        /// message, keeping the parse error as the inner exception.
        /// </summary>
        private (int codigo, string codigoRetorno, int numeroNota, string pi) TratarRetornoPMSP(string xmlRetorno)
        {
            XmlDocument xmlRetornoLote = new XmlDocument();
            try
            {
                xmlRetornoLote.LoadXml(xmlRetorno);
            }
            catch (Exception ex)
            {
                throw new ArgumentException("Erro ao transmitir a NFSE. Verifique configurações de rede, como controle de acesso e/ou Firewall", ex);
            }

            XmlNode resposta = null;
            string erros = string.Empty;
            string alertas = string.Empty;
            string codigoResposta = "Autorizado o uso da NF-e/NFS-e"; 
            int resultado = 0;
            int numeroNota = 0;
            string codigoVerificacao = string.Empty;
            var dataEnvio = DateTime.Today;


            // The presence of any Sucesso element sets the code to 100, and the last such element
            // is kept for the check below.
            foreach (XmlNode itemResposta in xmlRetornoLote.GetElementsByTagName("Sucesso"))
            {
                resposta = itemResposta;
                resultado = 100;
            }

            // Each Erro Codigo overrides resultado and each Descricao is appended on its own line.
            // For example, a Sucesso element plus an Erro with Codigo 204 gives resultado 204.
            foreach (XmlNode itemErro in xmlRetornoLote.GetElementsByTagName("Erro"))
            {
                foreach (XmlNode linha in itemErro.ChildNodes)
                {
                    switch (linha.Name)
                    {
                        case "Codigo":
                            resultado = Convert.ToInt32(linha.InnerText);
                            break;
                        case "Descricao":
                            erros += linha.InnerText;
                            erros += Environment.NewLine;
                            break;
                    }
                }
            }

            foreach (XmlNode itemAlerta in xmlRetornoLote.GetElementsByTagName("Alerta"))
            {
                foreach (XmlNode linha in itemAlerta.ChildNodes)
                {
                    if (linha.Name == "Descricao")
                    {
                        alertas += linha.InnerText;
                        alertas += Environment.NewLine;
                    }
                }
            }

            // A plain Exception with the collected errors, which may be empty, is thrown when
            // there is no Sucesso element or its text is "false" in any letter case. A non-100
            // code is therefore returned only when Sucesso is present and not "false" but Erro
            // elements exist.
            if (resposta == null || resposta.InnerText.Equals("false", StringComparison.OrdinalIgnoreCase))
            {
                throw new Exception(erros);
            }

            // NumeroNFe goes through Convert.ToInt32, so non-numeric or empty text throws. The
            // last ChaveNFe element wins.
            foreach (XmlNode itemChaveNFE in xmlRetornoLote.GetElementsByTagName("ChaveNFe"))
            {
                foreach (XmlNode linha in itemChaveNFE.ChildNodes)
                {
                    switch (linha.Name)
                    {
                        case "NumeroNFe":
                            numeroNota = Convert.ToInt32(linha.InnerText);
                            break;
                        case "CodigoVerificacao":
                            codigoVerificacao = linha.InnerText;
                            break;
                    }
                }
            }

            foreach (XmlNode itemInformacoesLote in xmlRetornoLote.GetElementsByTagName("InformacoesLote"))
            {
                foreach (XmlNode linha in itemInformacoesLote.ChildNodes)
                {
                    switch (linha.Name)
                    {
                        case "DataEnvioLote":
                            dataEnvio = Convert.ToDateTime(linha.InnerText);
                            break;
                    }
                }
            }

            // On success, alert descriptions follow the fixed text; for example, an alert "X"
            // gives "Autorizado o uso da NFS-E X" plus a newline. Otherwise the message is the
            // error list.
            if (resultado == 100)
            {
                codigoResposta = string.Format("Autorizado o uso da NFS-E {0}", alertas);
            }
            else
            {
                codigoResposta = erros;
            }

            return (resultado, codigoResposta, numeroNota, codigoVerificacao);
        }

        /// <summary>
        /// The XML is passed to CertUtils.AssinarXml as base64 of its UTF-8 bytes and the result is
        /// decoded the same way. On failure, Sucesso is false and the returned XML is empty.
        /// </summary>
        public (EngServicoRetorno EngRetorno, string xmlConteudo) AssinarNfseXml(string xmlConteudo, string tagAssinar, string chaveAcesso, X509Certificate2 certificadoAssinatura)
        {
            EngServicoRetorno EngRetorno = new EngServicoRetorno();
            bool assinado = false;

            string xmlBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(xmlConteudo));

            (assinado, xmlBase64) = CertUtils.AssinarXml(xmlBase64, certificadoAssinatura, tagAssinar, chaveAcesso);

            if (!assinado)
            {
                EngRetorno.Sucesso = false;
                EngRetorno.MensagemRetorno = "Erro ao assinar o XML da Nfe.";
                return (EngRetorno, string.Empty);
            }
            else
            {
                xmlConteudo = Encoding.UTF8.GetString(Convert.FromBase64String(xmlBase64));
                return (EngRetorno, xmlConteudo);
            }
        }

        /// <summary>
        /// Sends the lot as escaped text inside a SOAP envelope sent as application/soap+xml. It
        /// then returns the unescaped RetornoXML content for TratarRetornoPMSP.
        /// </summary>
        public (EngServicoRetorno, string) EnviarNfsePMSP(string urlEnvio, int empresa, string versao, string nfeDadosMsg, string chaveAcesso, string soapAction, X509Certificate2 certificado)
        {
            EngServicoRetorno EngRetorno = new EngServicoRetorno();

            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
            // The match is case-sensitive; any soapAction containing "teste" selects the
            // TesteEnvioLoteRPSRequest element.
            var isTeste = soapAction.Contains("teste");
            string retorno = string.Empty;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // The XML declaration is removed, with or without a trailing CRLF, because the lot is
            // embedded as text inside MensagemXML rather than as a separate document.
            nfeDadosMsg = nfeDadosMsg.Replace("<?xml version=\"1.0\"?>\r\n", string.Empty).Replace("<?xml version=\"1.0\"?>", string.Empty);

            try
            {
                string soapStr = string.Empty;
                MemoryStream ms = new MemoryStream();
                using (XmlTextWriter xmlw = new XmlTextWriter(ms, Encoding.UTF8))
                {
                    xmlw.WriteStartDocument();
                    xmlw.WriteStartElement("soap:Envelope");
                    xmlw.WriteAttributeString("xmlns:soap", "http://www.w3.org/2003/05/soap-envelope");
                    xmlw.WriteAttributeString("xmlns:xsi", "http://www.w3.org/2001/XMLSchema-instance");
                    xmlw.WriteAttributeString("xmlns:xsd", "http://www.w3.org/2001/XMLSchema");
                    xmlw.WriteStartElement("soap:Body");
                    if (isTeste)
                    {
                        xmlw.WriteStartElement("TesteEnvioLoteRPSRequest");
                    }
                    else
                    {
                        xmlw.WriteStartElement("EnvioLoteRPSRequest");
                    }
                    xmlw.WriteAttributeString("xmlns", "http://www.prefeitura.sp.gov.br/nfe");
                    xmlw.WriteStartElement("VersaoSchema");
                    xmlw.WriteRaw(versao);
                    xmlw.WriteEndElement();
                    xmlw.WriteStartElement("MensagemXML");
                    // HtmlEncode escapes markup characters so the lot becomes text content, and
                    // WriteRaw stops the writer from escaping it a second time.
                    xmlw.WriteRaw(WebUtility.HtmlEncode(nfeDadosMsg));
                    xmlw.WriteEndElement();
                    xmlw.WriteEndElement();
                    xmlw.WriteEndElement();
                    xmlw.WriteEndDocument();
                    xmlw.Flush();

                    // The stream is rewound before reading, and the reader detects a byte order
                    // mark so that one is not copied into soapStr.
                    StreamReader sr = new StreamReader(ms, Encoding.UTF8, true);
                    ms.Seek(0, SeekOrigin.Begin);
                    soapStr += sr.ReadToEnd();
                }

                retorno = CertUtils.SoapRequest(empresa, urlEnvio, soapStr, certificado, soapAction, "application/soap+xml");

                //Para poder voltar o retorno decodificado/tratado dentro do resultado
                XmlDocument xmlResultado = new XmlDocument();
                xmlResultado.LoadXml(retorno);
                // If there are several RetornoXML elements, the last one wins. If there are none,
                // the raw SOAP reply is returned, TratarRetornoPMSP finds no Sucesso element in it
                // and throws.
                foreach (XmlNode itemResultado in xmlResultado.GetElementsByTagName("RetornoXML"))
                {
                    retorno = WebUtility.HtmlDecode(itemResultado.InnerText);
                }

            }
            catch (HttpRequestException ex)
            {
                EngRetorno.Sucesso = false;
                EngRetorno.MensagemRetorno = "Erro ao enviar MDFe: " + ex.Message;
                Log.Error(ex, "Erro ao enviar MDFe: {0}", ex.Message);
                return (EngRetorno, string.Empty);
            }
            return (EngRetorno, retorno);
        }

        /// <summary>
        /// Sends the DPS as gzip-compressed, base64-encoded JSON to urlEnvio + "/nfse",
        /// authenticating with the client certificate. The response body is deserialized before the
        /// status check, so its error list is available in the catch block.
        /// </summary>
        public (EngServicoRetorno EngRetorno, NFSePostResponse retornoNacional) EnviarNfseNacional(string urlEnvio, int empresa, string versao, string xmlConteudo, string chaveAcesso, string soapAction, X509Certificate2 certificado)
        {
            EngServicoRetorno EngRetorno = new EngServicoRetorno();
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;

            // Removes a leading U+FEFF byte order mark so it is not compressed into the payload.
            if (xmlConteudo[0] == 65279)
            {
                xmlConteudo = xmlConteudo.Substring(1);
            }
            GravarXML(chaveAcesso, xmlConteudo);

            NFSePostResponse retorno = null;

            var Rps = new NFSePostRequest
            {
                DpsXmlGZipB64 = Convert.ToBase64String(CertUtils.GZipCompress(xmlConteudo))
            };

            string serializado = JsonSerializer.Serialize(Rps);

            var content = new StringContent(serializado, Encoding.UTF8, "application/json");

            try
            {
                var handler = new HttpClientHandler
                {
                    ClientCertificateOptions = ClientCertificateOption.Manual,
                    SslProtocols = System.Security.Authentication.SslProtocols.Tls12 | System.Security.Authentication.SslProtocols.Tls13
                };

                handler.ClientCertificates.Add(certificado);

                Log.Debug("Enviando NFSe para {0} com o seguinte conteúdo: {1}", urlEnvio, xmlConteudo);

                using var httpClient = new HttpClient(handler);
                // Blocking on Result wraps a transport failure in an AggregateException, which
                // this catch does not handle. That exception reaches Executar, which reports the
                // inner message.
                HttpResponseMessage response = httpClient.PostAsync(urlEnvio + "/nfse", content).Result;
                string responseContent = response.Content.ReadAsStringAsync().Result;
                retorno = JsonSerializer.Deserialize<NFSePostResponse>(responseContent);
                Log.Debug("Resposta da SEFIN: {0}", responseContent);

                // Throws for a non-success status after retorno is filled. If the reply listed
                // errors, the message is built from them; for example, codes E1 "a" and E2 "b"
                // give "E1-a E2-b ".
                response.EnsureSuccessStatusCode();
            }
            catch (HttpRequestException ex)
            {
                var mensagemErro = ex.Message;

                if (retorno?.Erros?.Count > 0)
                {
                    mensagemErro = string.Empty;

                    foreach (NFSePostResponseErro item in retorno.Erros)
                    {
                        mensagemErro += item.Codigo + "-" + item.Descricao + " ";
                    }
                }

                EngRetorno.Sucesso = false;
                EngRetorno.MensagemRetorno = mensagemErro;
                Log.Error(ex, "Erro ao enviar NFSe: {0}", mensagemErro);
            }

            return (EngRetorno, retorno);
        }

        /// <summary>
        /// Parses dash-separated hex pairs of the kind BitConverter.ToString produces; for example,
        /// "48-69" gives the bytes 0x48 and 0x69.
        /// </summary>
        byte[] ConverterBytes(string Parametros)
        {
            string[] vetor = Parametros.Split('-');
            List<byte> aux = new List<byte>();
            foreach (var item in vetor)
            {
                aux.Add(Convert.ToByte(item, 16));
            }
            return aux.ToArray();
        }

        /// <summary>
        /// Writes the text to a fixed subfolder of the user's personal folder as the given name
        /// plus ".xml", overwriting any file with that name. CreateDirectory also creates any
        /// missing parent folders.
        /// </summary>
        void GravarXML(string chaveAcesso, string xmlConteudo)
        {
            var folder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Weltelin Erp", "NFSe");
            if (!System.IO.Directory.Exists(folder))
            {
                System.IO.Directory.CreateDirectory(folder);
            }

            System.IO.File.WriteAllText(System.IO.Path.Combine(folder, chaveAcesso + ".xml"), xmlConteudo);
        }
    }
}
