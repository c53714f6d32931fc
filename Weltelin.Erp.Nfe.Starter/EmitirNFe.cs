/*
 * Issues an NF-e or NFC-e for a sale and returns the outcome as UTF-8 bytes, with errors prefixed
 * "ERRO: ". Executar passes the request values to EnviarNfe. EnviarNfe asks the ERP service to
 * generate the note, decodes the hex-encoded, semicolon-separated reply, and signs the XML with a
 * certificate found by CNPJ in the current user's personal store. It then has the ERP validate the
 * signed XML, wraps it in a SOAP 1.2 envelope and posts it to the authorization URL, and records
 * the returned protocol in the ERP. After a status 204 it queries by receipt number, and after a
 * status 100 it packs the note with its protocol before recording again. At each stage the working
 * XML is saved to the same file, named by the access key.
 */
using Serilog;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;

namespace Weltelin.ERP.NFE.Starter
{
    /// <summary>
    /// Operation called with the ERP URL and request values. The Tipo given to the constructor
    /// decides which ERP generation service is used.
    /// </summary>
    internal class EmitirNFe : IOperacaoWeltelinRest
    {
        /// <summary>
        /// Tipo de emissão:
        /// 1 = NFe
        /// 2 = NFCe
        /// </summary>
        private int Tipo { get; set; }

        public EmitirNFe (int Tipo)
        {
            this.Tipo = Tipo;
        }

        /// <summary>
        /// Reads vda_id, usuario, eng_session_id and empresa from Pars and always returns bytes
        /// rather than throwing. A missing vda_id or empresa becomes 0, because Convert on a null
        /// string returns zero. If Resultado.Sucesso is false, the response stays "OK".
        /// </summary>
        public byte[] Executar (string UrlWeltelin, NameValueCollection Pars)
        {
            string resultados = "OK";
            try
            {
                long vda_id = Convert.ToInt64(Pars["vda_id"]);
                string usuario = Pars["usuario"];
                string eng_session_id = Pars["eng_session_id"];
                int empresa = Convert.ToInt32(Pars["empresa"]);
                EngServicoRetorno Resultado = EnviarNfe(UrlWeltelin, empresa, vda_id, usuario, eng_session_id);
                if (Resultado.Sucesso)
                {
                    resultados = Resultado.MensagemRetorno;
                }
            }
            catch (Exception ex)
            {
                // Unwraps at most five levels of InnerException, so the message returned comes
                // from the deepest of those levels.
                if (ex.InnerException != null) ex = ex.InnerException;
                if (ex.InnerException != null) ex = ex.InnerException;
                if (ex.InnerException != null) ex = ex.InnerException;
                if (ex.InnerException != null) ex = ex.InnerException;
                if (ex.InnerException != null) ex = ex.InnerException;
                resultados = ex.Message;
                Log.Error(ex, "Erro ao emitir NFe: {0}", ex.Message);
                //Aproveito que o retorno é byte[]
                return Encoding.UTF8.GetBytes("ERRO: " + resultados);
            }
            // On success this holds the xMotivo text that EnviarNfe put in MensagemRetorno.
            return Encoding.UTF8.GetBytes(resultados);
        }
        /// <summary>
        /// Enviar NF-e para ser emitida.
        /// </summary>
        /// <param name="urlWeltelin">URL de envio de dados para o ERP Weltelin 2.0</param>
        /// <param name="empresa">Código da empresa.</param>
        /// <param name="vda_id">Código da venda</param>
        /// <param name="usuario">Usuario que está enviando a solicitação de emissão</param>
        /// <param name="eng_session_id">Código da sessão logada</param>
        private EngServicoRetorno EnviarNfe (string urlWeltelin, int empresa, long vda_id, string usuario, string eng_session_id)
        {
            EngServicoRetorno resultado = new EngServicoRetorno();
            IEngServicoCliente client = EngServicoFactory.Create();
            NameValueCollection pars = new NameValueCollection();
            pars["vda_id"] = vda_id.ToString();
            pars["usuario"] = usuario;
            // Tipo 2 selects the NFC-e generation service. Every other value, including 1, uses
            // the NF-e service.
            string servico = "ErpNotaFiscal;GerarNfe40";
            if (Tipo == 2)
            {
                servico = "ErpNotaFiscal;GerarNfce40";
            }
            resultado = client.Execute(urlWeltelin, servico, empresa, eng_session_id, pars);
            if (!resultado.Sucesso)
            {
                // Any ERP failure surfaces as an ArgumentException, which Executar turns into an
                // "ERRO: " reply.
                throw new ArgumentException(resultado.MensagemRetorno);
            }
            // MensagemRetorno is hex bytes joined by '-'. Once decoded as UTF-8 it is a
            // ';'-separated list that must have at least 15 fields (indexes 0 to 14). Fields 0, 10
            // and 12 are themselves hex-encoded in the same way.
            byte[] bytesRetorno = ConverterBytes(resultado.MensagemRetorno);
            string stringRetorno = Encoding.UTF8.GetString(bytesRetorno);
            string[] retornoParam = stringRetorno.Split(';');
            if (retornoParam.Length < 15)
            {
                throw new ArgumentException("Dados da NFE não foram recebidos corretamente do ERP");
            }
            string conteudoNfe = Encoding.UTF8.GetString(ConverterBytes(retornoParam[0]));
            string chaveAcesso = retornoParam[1];
            int nfe_id = Convert.ToInt32(retornoParam[2]);
            string UrlEnvio = retornoParam[3];
            string UrlRetAutorizacao = retornoParam[4];
            string UrlAcessoFisco = retornoParam[5];
            string UrlAcessoConsulta = retornoParam[6];
            string TipoAmbiente = retornoParam[7];
            string UrlVisualizacaoXml = retornoParam[8];
            // Convert.ToDateTime parses using the current culture, so the field's format must
            // match the machine's culture.
            DateTime DataHoraEmissao = Convert.ToDateTime(retornoParam[9]);
            string NomeLogo = (!string.IsNullOrEmpty(retornoParam[10])) ? Encoding.UTF8.GetString(ConverterBytes(retornoParam[10])) : string.Empty;
            string BytesLogo = (!string.IsNullOrEmpty(retornoParam[12])) ? Encoding.UTF8.GetString(ConverterBytes(retornoParam[12])) : string.Empty;
            int conexao_id = Convert.ToInt32(retornoParam[13]);
            string CnpjCertificado = retornoParam[14];
            // Field 15 is optional. It counts as true only when it is exactly "True".
            bool UtilizarTLS = retornoParam.Length > 15 && retornoParam[15] == "True";

            // Saves the unsigned XML first. Later calls overwrite the same <chaveAcesso>.xml file.
            GravarXML(chaveAcesso, conteudoNfe);
            // The third argument to CertUtils.ObterCertificado is true for this signing lookup and
            // false for the transmission lookups below.
            using (X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.OpenExistingOnly);
                (X509Certificate2 certificadoAssinatura, string msgVencimento) = CertUtils.ObterCertificado(CnpjCertificado, store, true);
                (resultado, conteudoNfe) = AssinarNfeXml(conteudoNfe, chaveAcesso, certificadoAssinatura);
                if (!resultado.Sucesso)
                {
                    store.Close();
                    throw new ArgumentException(resultado.MensagemRetorno);
                }
                store.Close();
            }

            // Replaces the saved unsigned XML with the signed version.
            GravarXML(chaveAcesso, conteudoNfe);

            // The ERP validates the signed XML before anything is sent. A failure throws here, so
            // nothing reaches the authorization URL.
            servico = "ErpNotaFiscal;ValidarXmlNfeEmissao";
            pars = new NameValueCollection();
            pars["xml"] = conteudoNfe;
            pars["Id"] = chaveAcesso;
            resultado = client.Execute(urlWeltelin, servico, empresa, eng_session_id, pars);
            if (!resultado.Sucesso)
            {
                throw new ArgumentException(resultado.MensagemRetorno);
            }

            string conteudoRetorno = string.Empty;
            // Used both as the SOAPAction and as the namespace of nfeDadosMsg in EnviarNfeSEFAZ.
            string soapAction = "http://www.portalfiscal.inf.br/nfe/wsdl/NFeAutorizacao4";

            using (X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.OpenExistingOnly);
                (X509Certificate2 certificadoAssinatura, string msgVencimento) = CertUtils.ObterCertificado(CnpjCertificado, store, false);
                (resultado, conteudoRetorno) = EnviarNfeSEFAZ(UrlEnvio, empresa, conteudoNfe, chaveAcesso, soapAction, certificadoAssinatura);
                if (!resultado.Sucesso)
                {
                    store.Close();
                    throw new ArgumentException(resultado.MensagemRetorno);
                }
                store.Close();
            }

            // EnviarNfeSEFAZ saved its own BOM-stripped copy under the same key, so the signed
            // note is written back here.
            GravarXML(chaveAcesso, conteudoNfe);

            XmlDocument outXDoc = new XmlDocument();
            outXDoc.LoadXml(conteudoRetorno);

            XmlNode cStat = null;
            XmlNode xmotivo = null;
            XmlNode nProt = null;
            XmlNode dhRecbto = null;

            // Keeps the last cStat, xMotivo, nProt and dhRecbto found under any infProt element.
            // If there is no infProt, all four stay null and the ERP receives nulls.
            foreach (XmlNode node in outXDoc.GetElementsByTagName("infProt"))
            {
                foreach (XmlNode node2 in node.ChildNodes)
                {
                    switch (node2.Name)
                    {
                        case "cStat":
                            cStat = node2;
                            break;
                        case "xMotivo":
                            xmotivo = node2;
                            break;
                        case "nProt":
                            nProt = node2;
                            break;
                        case "dhRecbto":
                            dhRecbto = node2;
                            break;
                    }
                }
            }

            // This first GravarProtocolo records the initial response before any receipt query, so
            // the ERP has that status even if a later step throws.
            servico = "ErpNotaFiscal;GravarProtocolo";
            pars = new NameValueCollection();
            pars["nfe_id"] = nfe_id.ToString();
            pars["nfe_xml"] = conteudoNfe;
            pars["nfe_situacao"] = cStat?.InnerText;
            pars["nfe_situacao_complemento"] = xmotivo?.InnerText;
            pars["nfe_protocolo"] = nProt?.InnerText;
            // Replaces every "T" with a space and drops only the -03:00 and -02:00 offsets. Any
            // other offset remains in the text.
            pars["nfe_data_autorizacao"] = dhRecbto?.InnerText
                ?.Replace("T", " ")
                .Replace("-03:00", string.Empty)
                .Replace("-02:00", string.Empty)
                ;
            pars["nfe_chave_acesso"] = chaveAcesso;
            // A key such as "NFe" followed by digits is stored as just the digits.
            if (chaveAcesso.StartsWith("NFe"))
            {
                pars["nfe_chave_acesso"] = chaveAcesso.Substring(3);
            }
            resultado = client.Execute(urlWeltelin, servico, empresa, eng_session_id, pars);
            if (!resultado.Sucesso)
            {
                throw new ArgumentException(resultado.MensagemRetorno);
            }

            // For status 204, xMotivo is expected to hold the receipt number in brackets. For
            // example, "Texto [nRec:123]" splits on '[' and ']' into "Texto ", "nRec:123" and "",
            // giving exactly three parts and the number "123". Any other shape skips the query.
            if (cStat?.InnerText == "204")
            {
                string numeroRecibo = xmotivo.InnerText.Trim();
                retornoParam = numeroRecibo.Split('[', ']');
                if (retornoParam.Length == 3)
                {
                    numeroRecibo = retornoParam[1].Replace("nRec:", string.Empty);

                    soapAction = "http://www.portalfiscal.inf.br/nfe/wsdl/NFeRetAutorizacao4";
                    StringBuilder conteudoConsultaStatusXml = new StringBuilder();
                    // Builds a consReciNFe version 4.00 request with the environment taken from
                    // field 7. It is sent to the URL from field 4 with the NFeRetAutorizacao4
                    // action.
                    conteudoConsultaStatusXml.Append("<consReciNFe versao=\"4.00\" xmlns=\"http://www.portalfiscal.inf.br/nfe\">");
                    conteudoConsultaStatusXml.Append("<tpAmb>" + TipoAmbiente + "</tpAmb>");
                    conteudoConsultaStatusXml.Append("<nRec>" + numeroRecibo + "</nRec>");
                    conteudoConsultaStatusXml.Append("</consReciNFe>");
                    using (X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
                    {
                        store.Open(OpenFlags.OpenExistingOnly);
                        (X509Certificate2 certificadoAssinatura, string msgVencimento) = CertUtils.ObterCertificado(CnpjCertificado, store, false);
                        (resultado, conteudoRetorno) = EnviarNfeSEFAZ(UrlRetAutorizacao, empresa, conteudoConsultaStatusXml.ToString(), chaveAcesso, soapAction, certificadoAssinatura);
                        if (!resultado.Sucesso)
                        {
                            store.Close();
                            throw new ArgumentException(resultado.MensagemRetorno);
                        }
                        store.Close();
                    }
                    // EnviarNfeSEFAZ just saved the query document under the note's key, so the
                    // note is written back over it.
                    GravarXML(chaveAcesso, conteudoNfe);
                    outXDoc = new XmlDocument();
                    outXDoc.LoadXml(conteudoRetorno);

                    // Direct children of retConsReciNFe are read first and infProt second. That
                    // way protocol-level values override the outer cStat and xMotivo whenever both
                    // exist.
                    foreach (XmlNode node in outXDoc.GetElementsByTagName("retConsReciNFe"))
                    {
                        foreach (XmlNode node2 in node.ChildNodes)
                        {
                            switch (node2.Name)
                            {
                                case "cStat":
                                    cStat = node2;
                                    break;
                                case "xMotivo":
                                    xmotivo = node2;
                                    break;
                                case "nProt":
                                    nProt = node2;
                                    break;
                                case "dhRecbto":
                                    dhRecbto = node2;
                                    break;
                            }
                        }
                    }

                    foreach (XmlNode node in outXDoc.GetElementsByTagName("infProt"))
                    {
                        foreach (XmlNode node2 in node.ChildNodes)
                        {
                            switch (node2.Name)
                            {
                                case "cStat":
                                    cStat = node2;
                                    break;
                                case "xMotivo":
                                    xmotivo = node2;
                                    break;
                                case "nProt":
                                    nProt = node2;
                                    break;
                                case "dhRecbto":
                                    dhRecbto = node2;
                                    break;
                            }
                        }
                    }
                }
            }
            // Only status 100 wraps the note with its protocol, using conteudoRetorno from the
            // most recent response.
            if (cStat?.InnerText == "100")
            {
                conteudoNfe = EmpacotarNFEProc(conteudoNfe, conteudoRetorno);
            }

            // The second GravarProtocolo stores the final status and XML. This is the packed
            // nfeProc when the status was 100.
            servico = "ErpNotaFiscal;GravarProtocolo";
            pars = new NameValueCollection();
            pars["nfe_id"] = nfe_id.ToString();
            pars["nfe_xml"] = conteudoNfe;
            pars["nfe_situacao"] = cStat?.InnerText;
            pars["nfe_situacao_complemento"] = xmotivo?.InnerText;
            pars["nfe_protocolo"] = nProt?.InnerText;
            pars["nfe_data_autorizacao"] = dhRecbto?.InnerText
                ?.Replace("T", " ")
                .Replace("-03:00", string.Empty)
                .Replace("-02:00", string.Empty)
                ;
            pars["nfe_chave_acesso"] = chaveAcesso;
            if (chaveAcesso.StartsWith("NFe"))
            {
                pars["nfe_chave_acesso"] = chaveAcesso.Substring(3);
            }
            resultado = client.Execute(urlWeltelin, servico, empresa, eng_session_id, pars);
            if (!resultado.Sucesso)
            {
                throw new ArgumentException(resultado.MensagemRetorno);
            }
            // The status is recorded in the ERP before this check. Any status other than "100",
            // including a null one, then throws with xMotivo as the message.
            if (pars["nfe_situacao"] != "100")
            {
                throw new ArgumentException(pars["nfe_situacao_complemento"]);
            }

            resultado.MensagemRetorno = xmotivo?.InnerText;
            return resultado;
        }


        /// <summary>
        /// Signs the infNFe element identified by chaveAcesso through CertUtils.AssinarXml, passing
        /// the XML as Base64 of its UTF-8 bytes. On failure it returns an empty string and a result
        /// with Sucesso false. On success the result object is returned as created.
        /// </summary>
        public (EngServicoRetorno, string) AssinarNfeXml(string xmlConteudo, string chaveAcesso, X509Certificate2 certificadoAssinatura)
        {
            EngServicoRetorno resultado = new EngServicoRetorno();
            bool resultadoGravar = false;

            string conteudoAssinar = Convert.ToBase64String(Encoding.UTF8.GetBytes(xmlConteudo));
            (resultadoGravar, conteudoAssinar) = CertUtils.AssinarXml(conteudoAssinar, certificadoAssinatura, "infNFe", chaveAcesso);
            if (!resultadoGravar)
            {
                resultado.Sucesso = false;
                resultado.MensagemRetorno = "Erro ao assinar o XML da Nfe.";
                return (resultado, string.Empty);
            }
            // Decodes the signed document from Base64 back into a UTF-8 string.
            xmlConteudo = Encoding.UTF8.GetString(Convert.FromBase64String(conteudoAssinar));
            return (resultado, xmlConteudo);
        }

        /// <summary>
        /// Sends one XML document inside a SOAP 1.2 envelope and returns the raw response text.
        /// Only HttpRequestException is turned into a failed result; any other exception propagates
        /// to the caller.
        /// </summary>
        public (EngServicoRetorno, string) EnviarNfeSEFAZ(string urlEnvio, int empresa, string xmlConteudo, string chaveAcesso, string soapAction, X509Certificate2 certificado)
        {
            EngServicoRetorno resultado = new EngServicoRetorno();

            // These are process-wide static settings. The callback accepts a server certificate
            // only when there are no SSL policy errors.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
            ServicePointManager.ServerCertificateValidationCallback += (sender, cert, chain, sslPolicyErrors) =>
            {
                return sslPolicyErrors == SslPolicyErrors.None;
            };
            // Strips a leading byte order mark (U+FEFF). An empty string makes this index throw.
            if (xmlConteudo[0] == 65279)
            {
                xmlConteudo = xmlConteudo.Substring(1);
            }

            GravarXML(chaveAcesso, xmlConteudo);
            string conteudoSoap = string.Empty;
            MemoryStream ms = new MemoryStream();
            string conteudoRetorno = string.Empty;
            // The net effect of these replacements is to remove the XML declaration in any of the
            // three shown forms. WriteRaw then inserts the body inside nfeDadosMsg, where a
            // declaration would make the envelope invalid.
            xmlConteudo = xmlConteudo.Replace("<?xml version=\"1.0\"?>", "<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            xmlConteudo = xmlConteudo.Replace("<?xml version=\"1.0\"?>\r\n", string.Empty)
                .Replace("<?xml version=\"1.0\"?>", string.Empty)
                .Replace("<?xml version=\"1.0\" encoding=\"utf-8\"?>", string.Empty)
                ;
            StreamReader sr;
            try
            {
                // XmlTextWriter with Encoding.UTF8 writes a byte order mark to the stream.
                using (XmlTextWriter writer = new XmlTextWriter(ms, Encoding.UTF8))
                {
                    writer.WriteStartDocument();
                    {
                        writer.WriteStartElement("soap:Envelope");
                        writer.WriteAttributeString("xmlns:soap", "http://www.w3.org/2003/05/soap-envelope");
                        writer.WriteAttributeString("xmlns:xsi", "http://www.w3.org/2001/XMLSchema-instance");
                        writer.WriteAttributeString("xmlns:xsd", "http://www.w3.org/2001/XMLSchema");
                        writer.WriteStartElement("soap:Body");
                        writer.WriteStartElement("nfeDadosMsg");
                        // The default namespace of nfeDadosMsg is the soapAction value.
                        writer.WriteAttributeString("xmlns", soapAction);
                        // WriteRaw inserts the text unescaped, so the signed XML is kept byte for
                        // byte.
                        writer.WriteRaw(xmlConteudo);
                        writer.WriteEndElement();
                        writer.WriteEndElement();
                        writer.WriteEndDocument();
                        writer.Flush();

                        // detectEncoding lets the reader consume the writer's byte order mark. The
                        // Seek is needed because writing left the stream position at its end.
                        sr = new StreamReader(ms, Encoding.UTF8, true);
                        ms.Seek(0, SeekOrigin.Begin);
                        conteudoSoap += sr.ReadToEnd();
                    }
                }

                Log.Debug("XML de envio para SEFAZ: {0}", conteudoSoap);

                // The envelope is posted with the client certificate, the action and the SOAP 1.2
                // content type.
                conteudoRetorno = CertUtils.SoapRequest(empresa, urlEnvio, conteudoSoap, certificado, soapAction, "application/soap+xml");

                Log.Debug("XML de retorno da SEFAZ: {0}", conteudoRetorno);
            }
            catch (HttpRequestException ex)
            {
                resultado.Sucesso = false;
                resultado.MensagemRetorno = "Erro ao enviar MDFe: " + ex.Message;
                Log.Error(ex, "Erro ao enviar MDFe: {0}", ex.Message);
                return (resultado, string.Empty);
            }
            return (resultado, conteudoRetorno);
        }


        /// <summary>
        /// Empacota o XML da nota fiscal com o protocolo, para só considerar a nota válida após a autorização da SEFAZ
        /// </summary>
        /// <param name="XmlOrigem">String contendo o XML de origem. (XML Assinado)</param>
        /// <param name="XmlRetorno">String contendo o XML retorno da SEFAZ.</param>
        /// <returns>Retorna Conteúdo do XML empacotado</returns>
        private string EmpacotarNFEProc (string XmlOrigem, string XmlRetorno)
        {
            // Builds an nfeProc root in the portalfiscal namespace with versao 4.00. It copies the
            // inner XML of every NFe element from the signed note, then every protNFe element from
            // the response, and gives each protNFe a versao 4.00 attribute.
            XmlDocument doc = new XmlDocument();
            // Whitespace-only nodes are not kept when the document is loaded.
            doc.PreserveWhitespace = false;
            XmlElement root = doc.CreateElement("nfeProc", "http://www.portalfiscal.inf.br/nfe");
            XmlAttribute attr = doc.CreateAttribute("versao");
            attr.InnerXml = "4.00";
            root.Attributes.Append(attr);
            doc.AppendChild(root);
            XmlDocument xDocOrigem = new XmlDocument();
            xDocOrigem.LoadXml(XmlOrigem);
            XmlDocument xDocRetorno = new XmlDocument();
            xDocRetorno.LoadXml(XmlRetorno);
            foreach (XmlNode node in xDocOrigem.GetElementsByTagName("NFe"))
            {
                XmlElement element = doc.CreateElement("NFe", "http://www.portalfiscal.inf.br/nfe");
                // Only the inner XML is copied, so attributes of the source NFe element are not
                // carried over.
                element.InnerXml = node.InnerXml;
                root.AppendChild(element);
            }
            foreach (XmlNode node in xDocRetorno.GetElementsByTagName("protNFe"))
            {
                XmlElement element = doc.CreateElement("protNFe", "http://www.portalfiscal.inf.br/nfe");
                element.InnerXml = node.InnerXml;
                XmlAttribute attr2 = doc.CreateAttribute("versao");
                attr2.InnerXml = "4.00";
                element.Attributes.Append(attr2);
                root.AppendChild(element);
            }
            // Child elements in the parent's namespace serialize without an xmlns attribute. The
            // Replace therefore adds an explicit default namespace to each bare "<NFe>" tag.
            return "<?xml version=\"1.0\" encoding=\"UTF-8\" ?>\n" + doc.OuterXml.Replace("<NFe>", "<NFe xmlns=\"http://www.portalfiscal.inf.br/nfe\">");
        }
        /// <summary>
        /// Turns '-'-separated hex pairs into bytes, for example "0A-FF" into {10, 255}. Any part
        /// that is not a hex number from 0 to 255 makes Convert.ToByte throw.
        /// </summary>
        private byte[] ConverterBytes (string Parametros)
        {
            string[] bytes = Parametros.Split('-');
            List<byte> listaBytes = new List<byte>();
            foreach (string parte in bytes)
            {
                listaBytes.Add(Convert.ToByte(parte, 16)); //converte cada letra hexa em numerica
            }
            return listaBytes.ToArray();
        }
        /// <summary>
        /// Writes the XML to Weltelin Erp/NFe/&lt;chaveAcesso&gt;.xml under the user's Personal
        /// folder. The folder is created when missing, and any earlier file for the same key is
        /// overwritten.
        /// </summary>
        private void GravarXML (string chaveAcesso, string xmlConteudo)
        {
            string pastaArquivos = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Weltelin Erp", "NFe");
            if (!Directory.Exists(pastaArquivos))
            {
                Directory.CreateDirectory(pastaArquivos);
            }
            File.WriteAllText(Path.Combine(pastaArquivos, chaveAcesso + ".xml"), xmlConteudo);
        }
    }
}
