/*
 * Cancels an NFS-e. Executar passes the request parameters to EnviarEvento, which runs the whole
 * sequence. It first asks the ERP (ErpNotaFiscal;ConsultarCancelamento) for a hex-encoded,
 * semicolon-separated record. It then signs the cancellation XML with a certificate from the
 * current user's store and sends it, either to SEFIN as a gzip/JSON event (layout "100") or to
 * PMSP as a SOAP request (layout "101"). After reading the reply, it records the result through
 * ErpNotaFiscal;CancelarNFSe. Every failure is raised as an exception, which Executar turns into
 * an "ERRO: " reply, and the layout value must match across the signing, sending and reply-parsing
 * switches.
 */
using Weltelin.ERP.NFE.Starter;
using Serilog;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using System.Xml;

namespace Weltelin.ERP.NFE.Starter
{
    /// <summary>
    /// Holds no fields: all state moves through locals and tuple returns, so one instance can serve
    /// repeated Executar calls.
    /// </summary>
    internal class CancelarNFSe : IOperacaoWeltelinRest
    {
        /// <summary>
        /// Returns UTF-8 bytes: the MensagemRetorno of the last ERP call when it reports Sucesso,
        /// "OK" when it does not, or "ERRO: " plus the innermost message caught.
        /// </summary>
        public byte[] Executar(string UrlWeltelin, NameValueCollection Pars)
        {
            string retornoOperacao = "OK";
            try
            {
                // Recupera os parâmetros passados pelo ERP
                long nfe_id = Convert.ToInt64(Pars["nfe_id"]);
                string nfe_justificativa = Utils.RemoverAcento(Pars["nfe_justificativa"]);
                string usuario = Pars["usuario"];
                string eng_session_id = Pars["eng_session_id"];
                // Convert.ToInt64 and ToInt32 return 0 for a missing (null) parameter and throw
                // FormatException for non-numeric text, which the catch below turns into an error
                // reply.
                int empresa = Convert.ToInt32(Pars["empresa"]);


                // Envia pedido de cancelamento para ERP
                EngServicoRetorno retornoERP = EnviarEvento(UrlWeltelin, empresa, nfe_id, usuario, nfe_justificativa, eng_session_id);
                if (retornoERP.Sucesso)
                {
                    // Enviou mensagem com sucesso
                    retornoOperacao = retornoERP.MensagemRetorno;
                }

            }
            catch (Exception ex)
            {
                // Walks down at most five levels of InnerException, so the reported message is the
                // deepest one within that depth rather than a wrapper's text.
                if (ex.InnerException != null) ex = ex.InnerException;
                if (ex.InnerException != null) ex = ex.InnerException;
                if (ex.InnerException != null) ex = ex.InnerException;
                if (ex.InnerException != null) ex = ex.InnerException;
                if (ex.InnerException != null) ex = ex.InnerException;

                retornoOperacao = ex.Message;
                Log.Error(ex, "Erro ao cancelar NFSe: {0}", ex.Message);
                // The "ERRO: " prefix is what separates a failure from the success text returned
                // below.
                return Encoding.UTF8.GetBytes("ERRO: " + retornoOperacao);
            }
            // Retorna com OK
            return Encoding.UTF8.GetBytes(retornoOperacao);
        }
        /// <summary>
        /// Runs query, sign, send, parse and record in that order; it throws ArgumentException at
        /// the first failing step and otherwise returns the ERP's answer to the final CancelarNFSe
        /// call.
        /// </summary>
        private EngServicoRetorno EnviarEvento(string urlWeltelin, int empresa, long nfe_id,
            string usuario, string justificativa, string eng_session_id)
        {
            // Primeiro, obtem os dados da NFE
            EngServicoRetorno retornoERP = new EngServicoRetorno();

            // The same client serves both the initial query and the final CancelarNFSe call.
            IEngServicoCliente cliente = EngServicoFactory.Create();
            NameValueCollection pars = new NameValueCollection();
            pars["nfe_id"] = nfe_id.ToString();
            pars["usuario"] = usuario;
            pars["nfe_justificativa"] = justificativa;
            string sistemaOperacao = "ErpNotaFiscal;ConsultarCancelamento";

            retornoERP = cliente.Execute(urlWeltelin, sistemaOperacao, empresa, eng_session_id, pars);
            if (!retornoERP.Sucesso)
            {
                throw new ArgumentException(retornoERP.MensagemRetorno);
            }
            // The ERP reply arrives as dash-separated hex bytes, which are decoded here and then
            // read as UTF-8 text.
            byte[] dados = ConverterBytes(retornoERP.MensagemRetorno);
            string retorno = Encoding.UTF8.GetString(dados);
            // Retorna do ERP no formato:
            // idEvento;chaveAcesso;nft_id;municipio_url;xmlCancelamento;versao;xmlDados;layout;login;password;nameSpace;certificado;versaoSchema
            string[] vetor = retorno.Split(';');
            // At least 13 fields are required; any fields beyond index 12 are ignored.
            if (vetor.Length < 13)
            {
                throw new ArgumentException("Dados da NFE não foram recebidos corretamente do ERP");
            }
            string idEvento = vetor[0];
            string chaveAcesso = vetor[1];
            // nft_id is parsed here, so a non-numeric value fails before any signing or sending
            // takes place.
            int nft_id = Convert.ToInt32(vetor[2]);
            string municipio_url = vetor[3];
            // The cancellation XML is hex-encoded a second time inside its field, which lets it
            // contain ';' without breaking the Split above.
            string xmlCancelamento = Encoding.UTF8.GetString(ConverterBytes(vetor[4]));
            string versao = vetor[5];
            string xmlDados = vetor[6];
            string layout = vetor[7];
            string login = vetor[8];
            string password = vetor[9];
            string nameSpace = vetor[10];
            string certificado = vetor[11];
            string versaoSchema = vetor[12];

            string retornoXML = string.Empty;

            // Saves the unsigned XML as <idEvento>.xml; both send methods later write the same
            // file name again with the signed version.
            GravarXML(idEvento, xmlCancelamento);

            // For layout "101" the AssinaturaCancelamento value is signed first, so the document
            // signature applied further down already covers the replaced text.
            if (layout == "101")
            {
                // Assina a chave de cancelamento da PMSP
                using (X509Store Store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
                {
                    // OpenExistingOnly makes Open throw if the user's personal store does not
                    // exist, instead of creating it.
                    Store.Open(OpenFlags.OpenExistingOnly);
                    (X509Certificate2 certificadoAssinatura, string msgVencimento) = CertUtils.ObterCertificado(certificado, Store, true);
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.PreserveWhitespace = false;
                    xmlDoc.LoadXml(xmlCancelamento);
                    // The element's text is Base64. Indexing [0] on a document without that
                    // element yields null and a NullReferenceException.
                    string innerTextAssinatura = xmlDoc.GetElementsByTagName("AssinaturaCancelamento")[0].InnerText;
                    byte[] hashAssinatura = Convert.FromBase64String(innerTextAssinatura);
                    hashAssinatura = CertUtils.AssinarHashPMSP(hashAssinatura, certificadoAssinatura);
                    if (!retornoERP.Sucesso)
                    {
                        Store.Close();
                        throw new ArgumentException(retornoERP.MensagemRetorno);
                    }
                    Store.Close();
                    // The signed bytes are re-encoded to Base64 and written back, and OuterXml
                    // then becomes the XML that gets signed and sent.
                    innerTextAssinatura = Convert.ToBase64String(hashAssinatura);
                    xmlDoc.GetElementsByTagName("AssinaturaCancelamento")[0].InnerText = innerTextAssinatura;
                    xmlCancelamento = xmlDoc.OuterXml;
                }
            }

            // Assina a NFSE
            using (X509Store Store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                // The store is reopened and the certificate looked up again at each stage; nothing
                // carries a certificate across the using blocks.
                Store.Open(OpenFlags.OpenExistingOnly);
                (X509Certificate2 certificadoAssinatura, string msgVencimento) = CertUtils.ObterCertificado(certificado, Store, false);
                switch (layout)
                {
                    case "100":
                        (retornoERP, xmlCancelamento) = AssinarXmlNFSeNacional(xmlCancelamento, idEvento, certificadoAssinatura);
                        break;
                    case "101":
                        (retornoERP, xmlCancelamento) = AssinarXmlPMSP(xmlCancelamento, "", certificadoAssinatura);
                        break;
                    default:
                        throw new ArgumentException("Layout " + layout + " não suportado");
                }
                // Either signer returns an empty XML string on failure, so this check has to come
                // before the XML is sent.
                if (!retornoERP.Sucesso)
                {
                    throw new ArgumentException(retornoERP.MensagemRetorno);
                }
                Store.Close();
            }

            // Envia a NFSE
            NFSeEventosPostResponse respNFSE = new NFSeEventosPostResponse();
            using (X509Store Store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {

                // Uses the same certificate for the TLS client authentication of the send as for
                // signing.
                Store.Open(OpenFlags.OpenExistingOnly);
                (X509Certificate2 certificadoAssinatura, string msgVencimento) = CertUtils.ObterCertificado(certificado, Store, false);
                switch (layout)
                {
                    case "100":
                        // Envia a NFSE para a SEFIN
                        (retornoERP, respNFSE) = EnviarEventoSefin(municipio_url, empresa, versaoSchema, xmlCancelamento, idEvento, certificadoAssinatura);
                        break;
                    case "101":
                        // Envia a NFSE para a PMSP
                        (retornoERP, retornoXML) = EnviarCancelamentoPMSP(municipio_url, empresa, versaoSchema, xmlCancelamento, nameSpace, idEvento, certificadoAssinatura);
                        break;
                    default:
                        throw new ArgumentException("Layout " + layout + " não suportado");
                }
                if (!retornoERP.Sucesso)
                {
                    throw new ArgumentException(retornoERP.MensagemRetorno);
                }

                Store.Close();
            }

            // Empacota o retorno
            if (layout == "101")
                retornoXML = CertUtils.EmpacotarEventoNfe(xmlCancelamento, retornoXML);

            // Grava o XML de retorno
            GravarXML(idEvento + "-ret", retornoXML);

            // These defaults survive when a branch does not set them. For example,
            // retorno_protocolo is never assigned by either branch, and under layout "101" the
            // event date stays DateTime.Now.
            int retorno_codigo = 0;
            string retorno_motivo = string.Empty;
            string retorno_protocolo = string.Empty;
            string chaveNFSe = string.Empty;
            DateTime retorno_dataEvento = DateTime.Now;
            // In the "100" branch, idEvento and retornoXML are overwritten with the Id attribute
            // and the decompressed event XML taken from SEFIN's reply.
            switch (layout)
            {
                case "100":
                    // Trata o retorno da SEFIN
                    (retorno_codigo, retorno_motivo, chaveNFSe, idEvento, retorno_dataEvento, retornoXML) = TratarRetornoSefin(respNFSE);
                    break;
                case "101":
                    // Trata o retorno do PMSP
                    (retorno_codigo, retorno_motivo, retorno_protocolo) = TratarRetornoPMSP(retornoXML);
                    break;
                default:
                    throw new ArgumentException("Layout " + layout + " não suportado");
            }
            // Cancelada
            if (retorno_codigo != 101)
            {
                // Any code other than 101 aborts before the ERP is told the note is cancelled,
                // with the parsed motive as the message.
                throw new ArgumentException(retorno_motivo);
            }

            string imagemDanfse = string.Empty;
            // Only layout "100" fetches a DANFSe image; for "101" the ERP receives an empty
            // imagem_danfe.
            if (layout == "100")
            {
                // Salva a imagem do Danfse
                // Aguarda o registro ser replicado para os servidores de consulta
                System.Threading.Thread.Sleep(5000);
                // The environment code comes from the URL. A municipio_url containing
                // "producaorestrita" gives "2", and any other URL gives "1".
                string tpAmbiente;
                if (municipio_url.Contains("producaorestrita"))
                    tpAmbiente = "2";
                else
                    tpAmbiente = "1";
                using (X509Store Store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
                {
                    Store.Open(OpenFlags.OpenExistingOnly);
                    (X509Certificate2 certificadoAssinatura, string msgVencimento) = CertUtils.ObterCertificado(certificado, Store, false);
                    // The access key used here is the chNFSe read from SEFIN's reply, not the
                    // field from the ERP record.
                    imagemDanfse = Utils.ObterDANFSe(tpAmbiente, chaveNFSe, certificadoAssinatura);
                    Store.Close();
                }
            }

            // Grava o resultado no ERP
            sistemaOperacao = "ErpNotaFiscal;CancelarNFSe";
            // A new collection is built so that none of the query's parameters are sent again with
            // the cancellation record.
            pars = new NameValueCollection();
            pars["nfe_id"] = nfe_id.ToString();
            pars["nft_id"] = nft_id.ToString();
            pars["xmlcanc"] = retornoXML;
            pars["nfe_protocolo"] = retorno_protocolo;
            pars["nfe_motivo_cancelamento"] = justificativa;
            // 'T' is not a format specifier, so it is copied literally, giving for example
            // 14:05:09 as "...T14:05:09" with no offset.
            pars["nfe_data_cancelamento"] = retorno_dataEvento.ToString("yyyy-MM-ddTHH:mm:ss");
            pars["nfe_id_evento"] = idEvento;
            pars["imagem_danfe"] = imagemDanfse;
            retornoERP = cliente.Execute(urlWeltelin, sistemaOperacao, empresa, eng_session_id, pars);
            if (!retornoERP.Sucesso)
            {
                throw new ArgumentException(retornoERP.MensagemRetorno);
            }

            // This result is what Executar returns as the success message.
            return retornoERP;
        }

        /// <summary>
        /// The SEFIN reply carries the event XML Base64-encoded and gzip-compressed. It is decoded,
        /// loaded, and then searched by tag name, where the last matching element wins for each
        /// value.
        /// </summary>
        private (int, string, string, string, DateTime, string) TratarRetornoSefin(NFSeEventosPostResponse retorno)
        {
            string xmlConteudo = Encoding.UTF8.GetString(Utils.GZipDecompress(Convert.FromBase64String(retorno.EventoXmlGZipB64)));
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(xmlConteudo);
            string _chaveAcesso = string.Empty;
            string idEvento = string.Empty;
            DateTime dataEvento = DateTime.Now;
            foreach (XmlElement elemento in xmlDoc.GetElementsByTagName("chNFSe"))
            {
                _chaveAcesso = elemento.InnerText;
            }
            foreach (XmlElement elemento in xmlDoc.GetElementsByTagName("infEvento"))
            {
                // A matching infEvento without an Id attribute causes a NullReferenceException.
                idEvento = elemento.Attributes["Id"].InnerText;
            }
            foreach (XmlElement elemento in xmlDoc.GetElementsByTagName("dhProc"))
            {
                // Only the "-03:00" offset is removed, leaving the value to be parsed as local
                // clock time; any other offset text stays in and is handed to Convert.ToDateTime.
                dataEvento = Convert.ToDateTime(elemento.InnerText.Replace("T", " ").Replace("-03:00", string.Empty));
            }
            // The decompressed reply is saved as <chNFSe>-ret.xml.
            GravarXML(_chaveAcesso + "-ret", xmlConteudo);

            // Returns the fixed code 101 whenever decoding succeeds, so the caller's code check
            // passes for every SEFIN reply that reaches this point.
            int codigo = 101;
            string motivo = "Cancelamento de NF-e/NFS-e homologado";

            return (codigo, motivo, _chaveAcesso, idEvento, dataEvento, xmlConteudo);
        }
        /// <summary>
        /// Parses the PMSP reply XML into a code and motive, throwing when there is no Sucesso
        /// element or its text is "false".
        /// </summary>
        private (int Codigo, string Motivo, string numeroNfse) TratarRetornoPMSP(string xmlRetorno)
        {
            XmlDocument xmlResponse = new XmlDocument();
            try
            {
                xmlResponse.LoadXml(xmlRetorno);
            }
            catch (Exception ex)
            {
                // A reply that is not XML is reported as a probable network problem, with the
                // parser error kept as the inner exception.
                throw new ArgumentException("Erro ao transmitir a NFSE. Verifique configurações de rede, como controle de acesso e/ou Firewall", ex);
            }
            XmlNode Sucesso = null;
            string Erro = string.Empty;
            string Alerta = string.Empty;
            string Motivo = "Autorizado o uso da NF-e/NFS-e";
            int Codigo = 0;
            string numeroNfse = string.Empty;
            DateTime dataAutorizacao = DateTime.Today;

            // A Sucesso element sets the code to 101. The Erro loop runs afterwards, so any error
            // code found there replaces it.
            foreach (XmlNode child in xmlResponse.GetElementsByTagName("Sucesso"))
            {
                Sucesso = child;
                Codigo = 101;
            }
            // Each Erro's Descricao is appended on its own line; the message accumulates across
            // all Erro elements.
            foreach (XmlNode child in xmlResponse.GetElementsByTagName("Erro"))
            {
                foreach (XmlNode child2 in child.ChildNodes)
                {
                    switch (child2.Name)
                    {
                        case "Codigo":
                            Codigo = Convert.ToInt32(child2.InnerText);
                            break;
                        case "Descricao":
                            Erro += child2.InnerText;
                            Erro += Environment.NewLine;
                            break;
                    }
                }
            }
            // Warnings are collected only to be added to the success motive.
            foreach (XmlNode child in xmlResponse.GetElementsByTagName("Alerta"))
            {
                foreach (XmlNode child2 in child.ChildNodes)
                {
                    switch (child2.Name)
                    {
                        case "Descricao":
                            Alerta += child2.InnerText;
                            Alerta += Environment.NewLine;
                            break;
                    }
                }
            }
            // The comparison ignores case, so "False" or "FALSE" also counts as failure; the
            // exception message is the accumulated Erro text, empty if there was none.
            if (Sucesso == null || Sucesso.InnerText.Equals("false", StringComparison.OrdinalIgnoreCase))
            {
                throw new Exception(Erro);
            }
            // Convert.ToDateTime throws if DataEnvioLote is not a parseable date.
            foreach (XmlNode child in xmlResponse.GetElementsByTagName("InformacoesLote"))
            {
                foreach (XmlNode child2 in child.ChildNodes)
                {
                    switch (child2.Name)
                    {
                        case "DataEnvioLote":
                            dataAutorizacao = Convert.ToDateTime(child2.InnerText);
                            break;
                    }
                }
            }
            // When Sucesso is true but an Erro supplied another code, the motive becomes the error
            // text and the caller rejects the result.
            if (Codigo == 101)
            {
                Motivo = string.Format("Autorizado o uso da NFS-E {0}", Alerta);
            }
            else
            {
                Motivo = Erro;
            }
            return (Codigo, Motivo, numeroNfse);
        }

        /// <summary>
        /// Método que assina o XML do PMSP
        /// </summary>
        /// <param name="xmlConteudo"></param>
        /// <param name="chaveAcesso"></param>
        /// <param name="certificadoAssinatura"></param>
        /// <returns></returns>
        public (EngServicoRetorno, string) AssinarXmlPMSP(string xmlConteudo, string chaveAcesso, X509Certificate2 certificadoAssinatura)
        {
            // Signs the PedidoCancelamentoNFe element, passing the XML to CertUtils.AssinarXml as
            // Base64 of its UTF-8 bytes and decoding the signed Base64 the same way.
            EngServicoRetorno retorno = new EngServicoRetorno();
            bool sucesso = false;
            string XmlBase64 = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(xmlConteudo));
            (sucesso, XmlBase64) = CertUtils.AssinarXml(XmlBase64, certificadoAssinatura, "PedidoCancelamentoNFe", chaveAcesso);
            if (!sucesso)
            {
                retorno.Sucesso = false;
                retorno.MensagemRetorno = "Erro ao assinar o XML da Nfe.";
                // On failure it returns an empty string with Sucesso set to false; on success the
                // returned object is left as constructed.
                return (retorno, string.Empty);
            }
            else
            {
                // sobrescreve o xml com a versão assinada
                xmlConteudo = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(XmlBase64));
            }

            return (retorno, xmlConteudo);
        }
        /// <summary>
        /// Same procedure as AssinarXmlPMSP, except that the element signed is infPedReg.
        /// </summary>
        public (EngServicoRetorno, string) AssinarXmlNFSeNacional(string xmlConteudo, string chaveAcesso, X509Certificate2 certificadoAssinatura)
        {
            EngServicoRetorno retorno = new EngServicoRetorno();
            bool sucesso = false;
            string XmlBase64 = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(xmlConteudo));
            (sucesso, XmlBase64) = CertUtils.AssinarXml(XmlBase64, certificadoAssinatura, "infPedReg", chaveAcesso);
            if (!sucesso)
            {
                retorno.Sucesso = false;
                retorno.MensagemRetorno = "Erro ao assinar o XML da Nfe.";
                return (retorno, string.Empty);
            }
            else
            {
                // sobrescreve o xml com a versão assinada
                xmlConteudo = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(XmlBase64));
            }

            return (retorno, xmlConteudo);
        }
        /// <summary>
        /// Método que envia evento da NFSe para SEFIN
        /// </summary>
        /// <param name="urlEnvio"></param>
        /// <param name="empresa"></param>
        /// <param name="versao"></param>
        /// <param name="xmlConteudo"></param>
        /// <param name="certificado"></param>
        /// <returns></returns>
        public (EngServicoRetorno, NFSeEventosPostResponse) EnviarEventoSefin(string urlEnvio, int empresa, string versao, string xmlConteudo, string chaveAcesso, X509Certificate2 certificado)
        {
            // Posts the signed event to {urlEnvio}/nfse/{chaveAcesso}/eventos. EnviarEvento passes
            // idEvento as chaveAcesso, and the request body is JSON holding the gzip-compressed
            // XML in Base64.
            EngServicoRetorno retorno = new EngServicoRetorno();
            // Permite requisições em TLS 1.2 e 1.3 ao obter o 
            // WebService que retornará os arquivos XML
            System.Net.ServicePointManager.SecurityProtocol =
                System.Net.SecurityProtocolType.Tls12 | System.Net.SecurityProtocolType.Tls13;

            // Cria a mensagem de envio
            // Se o primeiro caracter for BOM, retira
            if (xmlConteudo[0] == 65279)
            {
                // Removes a leading U+FEFF byte order mark. An empty string would make the index
                // check above throw.
                xmlConteudo = xmlConteudo.Substring(1);
            }

            // Overwrites the file written by EnviarEvento under the same name, now holding the
            // signed XML.
            GravarXML(chaveAcesso, xmlConteudo);

            // Popula classe de dados que será enviada para a SEFIN-Nacional
            NFSeEventosPostResponse nFSeEventosPostResponse = null;
            NFSeEventosPostRequest nFSeEventosPostRequest = new NFSeEventosPostRequest
            {
                PedidoRegistroEventoXmlGZipB64 = Convert.ToBase64String(CertUtils.GZipCompress(xmlConteudo))
            };

            // The JSON body is serialized before the try block, so it is also the text logged on
            // the debug line below.
            string conteudoMensagem = JsonSerializer.Serialize(nFSeEventosPostRequest);
            StringContent content = new StringContent(conteudoMensagem, Encoding.UTF8, "application/json");


            try
            {
                // Faz o POST
                HttpClientHandler httpClientHandler = new HttpClientHandler()
                {
                    ClientCertificateOptions = ClientCertificateOption.Manual,
                    SslProtocols = System.Security.Authentication.SslProtocols.Tls12 | System.Security.Authentication.SslProtocols.Tls13
                };
                // The certificate is attached for TLS client authentication, alongside the
                // signature already inside the XML.
                httpClientHandler.ClientCertificates.Add(certificado);
                using HttpClient httpClient = new HttpClient(httpClientHandler);
                Log.Debug("Enviando evento para SEFIN: {0}", conteudoMensagem);
                // The call blocks on .Result, and failures can arrive wrapped in
                // AggregateException, which the HttpRequestException catch below does not match.
                HttpResponseMessage response = httpClient.PostAsync(urlEnvio + "/nfse/" + chaveAcesso + "/eventos", content).Result;
                string conteudoResposta = response.Content.ReadAsStringAsync().Result;

                Log.Debug("Resposta da SEFIN: {0}", conteudoResposta);
                // The body is deserialized before EnsureSuccessStatusCode, so the catch can list
                // SEFIN's error entries. A body that is not JSON throws JsonException, which
                // escapes this method.
                nFSeEventosPostResponse = JsonSerializer.Deserialize<NFSeEventosPostResponse>(conteudoResposta);
                response.EnsureSuccessStatusCode();
            }
            catch (HttpRequestException ex)
            {
                string msgErro = ex.Message;
                // Acrescentar o erro retornado
                if (nFSeEventosPostResponse?.Erro?.Count > 0)
                {
                    // When SEFIN returned error entries they replace the HTTP message, each
                    // written as "Codigo-Descricao ".
                    msgErro = string.Empty;
                    foreach (NFSeEventosPostResponseErro erro in nFSeEventosPostResponse.Erro)
                    {
                        msgErro += erro.Codigo + "-" + erro.Descricao + " ";
                    }
                }
                retorno.Sucesso = false;
                retorno.MensagemRetorno = msgErro;
                Log.Error(ex, "Erro ao enviar NFSe: {0}", msgErro);
            }
            // After a failure the response may be null or partly filled, so callers must check
            // Sucesso before using it.
            return (retorno, nFSeEventosPostResponse);
        }
        /// <summary>
        /// Wraps the signed XML as escaped text inside a SOAP 1.2 CancelamentoNFeRequest, posts it
        /// through CertUtils.SoapRequest, and returns the unescaped RetornoXML content.
        /// </summary>
        public (EngServicoRetorno, string) EnviarCancelamentoPMSP(string urlEnvio, int empresa, string versao, string xmlConteudo, string nameSpace, string chaveAcesso, X509Certificate2 certificado)
        {
            EngServicoRetorno retorno = new EngServicoRetorno();
            // Permite requisições em TLS 1.2 e 1.3 ao obter o 
            // WebService que retornará os arquivos XML
            System.Net.ServicePointManager.SecurityProtocol =
                System.Net.SecurityProtocolType.Tls12 | System.Net.SecurityProtocolType.Tls13;

            // Cria a mensagem de envio
            // Se o primeiro caracter for BOM, retira
            if (xmlConteudo[0] == 65279)
            {
                // Removes a leading byte order mark, as in EnviarEventoSefin.
                xmlConteudo = xmlConteudo.Substring(1);
            }

            // grava arquivo temporário
            GravarXML(chaveAcesso, xmlConteudo);

            // Envelopa o conteúdo nos elementos
            string xmlEnvio = string.Empty;
            MemoryStream memoryStream = new MemoryStream();
            string xmlRetorno = string.Empty;
            // Together with the next line, this strips each of these XML declarations, since the
            // XML travels as text inside MensagemXML and not as a document of its own.
            xmlConteudo = xmlConteudo.Replace("<?xml version=\"1.0\"?>", "<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            xmlConteudo = xmlConteudo.Replace("<?xml version=\"1.0\"?>\r\n", string.Empty).Replace("<?xml version=\"1.0\"?>", string.Empty).Replace("<?xml version=\"1.0\" encoding=\"utf-8\"?>", string.Empty);
            try
            {
                // The stream has to be read inside this using block, because disposing the writer
                // closes the MemoryStream.
                using (XmlTextWriter writer = new XmlTextWriter(memoryStream, Encoding.UTF8))
                {
                    // Start of soapenvelope
                    writer.WriteStartDocument();
                    writer.WriteStartElement("soap:Envelope");
                    writer.WriteAttributeString("xmlns:soap", "http://www.w3.org/2003/05/soap-envelope");
                    writer.WriteAttributeString("xmlns:xsi", "http://www.w3.org/2001/XMLSchema-instance");
                    writer.WriteAttributeString("xmlns:xsd", "http://www.w3.org/2001/XMLSchema");
                    // Start SOAP:Body
                    writer.WriteStartElement("soap:Body");
                    writer.WriteStartElement("CancelamentoNFeRequest");
                    // The request element is put in the namespace given by the ERP record's
                    // nameSpace field.
                    writer.WriteAttributeString("xmlns", nameSpace);
                    writer.WriteStartElement("VersaoSchema");
                    // versao is written raw, so it must not contain XML markup characters.
                    writer.WriteRaw(versao);
                    writer.WriteEndElement();
                    writer.WriteStartElement("MensagemXML");
                    // HtmlEncode escapes the markup, so the signed XML arrives as the text of
                    // MensagemXML.
                    writer.WriteRaw(System.Net.WebUtility.HtmlEncode(xmlConteudo));
                    writer.WriteEndElement(); // End of MensagemXML
                    writer.WriteEndElement(); // End of CancelamentoNFeRequest
                    writer.WriteEndElement(); // End of SOAP:Body

                    writer.WriteEndDocument();
                    writer.Flush();

                    // Lê o stream com XML de envio
                    StreamReader reader = new StreamReader(memoryStream, Encoding.UTF8, true);
                    // The position is rewound because writing left it at the end. The reader's
                    // encoding detection skips the UTF-8 BOM the writer emitted.
                    memoryStream.Seek(0, SeekOrigin.Begin);
                    xmlEnvio += reader.ReadToEnd();
                }

                Log.Debug("XML de Cancelamento PMSP: {0}", xmlEnvio);
                xmlRetorno = CertUtils.SoapRequest(empresa, urlEnvio, xmlEnvio, certificado, string.Empty, "application/soap+xml");
                Log.Debug("Resposta do PMSP: {0}", xmlRetorno);
                XmlDocument resposta = new XmlDocument();
                // Trata o retorno
                resposta.LoadXml(xmlRetorno);

                // Uses the HTML-decoded text of the last RetornoXML element; if there is none, the
                // whole SOAP response is returned as it stands.
                foreach (XmlNode elemento in resposta.GetElementsByTagName("RetornoXML"))
                {
                    xmlRetorno = System.Net.WebUtility.HtmlDecode(elemento.InnerText);
                }
            }
            catch (HttpRequestException ex)
            {
                // Only HttpRequestException is caught here; XML parse errors in the response
                // propagate to Executar.
                retorno.Sucesso = false;
                retorno.MensagemRetorno = "Erro ao enviar NFe: " + ex.Message;
                Log.Error(ex, "Erro ao enviar NFe: {0}", ex.Message);
                return (retorno, string.Empty);
            }
            return (retorno, xmlRetorno);
        }

        /// <summary>
        /// Converte as strings da NFE para bytes
        /// </summary>
        /// <param name="Parametros"></param>
        /// <returns></returns>
        private byte[] ConverterBytes(string Parametros)
        {
            // Parses dash-separated hex pairs, so "0A-FF" becomes bytes {10, 255}; a piece that is
            // not hex makes Convert.ToByte throw FormatException.
            string[] decimais = Parametros.Split('-');
            List<Byte> _bytes = new List<Byte>();
            foreach (var item in decimais)
            {
                _bytes.Add(Convert.ToByte(item, 16));
            }
            return _bytes.ToArray();
        }
        /// <summary>
        /// Grava o XML em uma pasta na pasta de documentos do usuário
        /// </summary>
        /// <param name="chaveAcesso"></param>
        /// <param name="xmlConteudo"></param>
        private void GravarXML(string chaveAcesso, string xmlConteudo)
        {
            // Writes to the "Weltelin Erp\NFSe" folder under the user's documents, replacing any
            // file that already has the same name.
            string fileName = chaveAcesso + ".xml";
            // Pega a pasta de documentos do usuário
            string tempPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Weltelin Erp", "NFSe");
            // Cria o diretório se não existir
            if (!Directory.Exists(tempPath))
            {
                Directory.CreateDirectory(tempPath);
            }
            // Grava o XML no diretório
            File.WriteAllText(Path.Combine(tempPath, fileName), xmlConteudo);
        }
    }
}
