/*
 * Helpers for Brazilian electronic fiscal documents. They pick a signing certificate from a
 * certificate store by CNPJ, read the CNPJ out of a certificate, and sign one XML element with an
 * enveloped XMLDSig signature. They also wrap an event request and its response into a
 * procEventoNFe document, post SOAP messages over TLS with a client certificate, and gzip content.
 * AssinarXml takes and returns Base64 of UTF-8 text, so callers encode before the call and decode
 * after it. ObterCertificado relies on ObterCNPJ always returning at least 14 characters. No state
 * is shared between calls, and each SOAP request builds and disposes its own HttpClient.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using System.IO;
using System.Security.Cryptography;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Linq;
using System.Windows.Forms;
using System.Net.Security;
using Serilog;

namespace Weltelin.ERP.NFE.Starter
{
    public static class CertUtils
    {
        /// <summary>
        /// Builds the result by string concatenation: every evento element of the request in
        /// document order, then every retEvento element of the response, all under a new
        /// procEventoNFe root. When the response has no retEvento, the whole response text is
        /// appended unchanged. For example, one evento and one retEvento give "&lt;procEventoNFe
        /// ...&gt;&lt;evento&gt;...&lt;/evento&gt;&lt;retEvento&gt;...&lt;/retEvento&gt;&lt;/procEventoNFe&gt;".
        /// Both inputs must be well-formed XML, or LoadXml throws before anything is returned.
        /// </summary>
        public static string EmpacotarEventoNfe(string xmlEventoSolicitacao, string xmlEventoRetorno)
        {
            string xmlEventoComplementado = "<procEventoNFe xmlns=\"http://www.portalfiscal.inf.br/nfe\" versao=\"4.00\">";

            XmlDocument xmlSolicitacaoEvento = new XmlDocument();
            xmlSolicitacaoEvento.LoadXml(xmlEventoSolicitacao);

            foreach (XmlElement xmlNoSolicitacaoEvento in xmlSolicitacaoEvento.GetElementsByTagName("evento"))
            {
                xmlEventoComplementado += xmlNoSolicitacaoEvento.OuterXml;
            }

            var xmlRetornoEvento = new XmlDocument();
            xmlRetornoEvento.LoadXml(xmlEventoRetorno);

            bool existeTag = false;
            foreach (XmlElement xmlNoRetornoEvento in xmlRetornoEvento.GetElementsByTagName("retEvento"))
            {
                xmlEventoComplementado += xmlNoRetornoEvento.OuterXml;
                existeTag = true;
            }
            if (!existeTag)
            {
                xmlEventoComplementado += xmlEventoRetorno;
            }

            xmlEventoComplementado += "</procEventoNFe>";
            return xmlEventoComplementado;
        }

        /// <summary>
        /// Hashes Value with SHA-1, then signs that digest with the certificate's RSA private key
        /// using PKCS#1 v1.5 padding, and returns the raw signature bytes. SetHashAlgorithm must
        /// name the algorithm that actually produced the digest, because CreateSignature embeds
        /// that algorithm's identifier in the padded block.
        /// </summary>
        public static byte[] AssinarHashPMSP(byte[] Value, X509Certificate2 certificado)
        {
            RSAPKCS1SignatureFormatter Formatter = new(certificado.GetRSAPrivateKey());
            SHA1CryptoServiceProvider Sha1 = new();

            // A hash do texto da assinatura sempre será em SHA1
            byte[] Signature = Sha1.ComputeHash(Value);

            // Se estiver utilizando o padrão RsaCryptoServiceProvider, o algoritmo SHA1 será aceito. Porem, o ideal é utilizar
            // o Advanced Encryption Standard.
            Formatter.SetHashAlgorithm("SHA1");

            // Agora empacotado na assinatura PKCS1 v1.5
            return Formatter.CreateSignature(Signature);
        }

        /// <summary>
        /// Walks the store in its enumeration order and skips any certificate whose NotAfter is
        /// today or earlier. It returns the first certificate whose CNPJ shares its first eight
        /// digits with the requested one. For example, "1234567000190" pads to "01234567000190", so
        /// a certificate carrying "01234567000271" matches on "01234567". The expiry message is
        /// returned even when avisarVencimento is false; that flag only controls whether a dialog
        /// is shown.
        /// </summary>
        public static (X509Certificate2 certificado, string msgVencimento) ObterCertificado(string CNPJ, X509Store store, bool avisarVencimento = false )
        {
            X509Certificate2 certificado = null;
            var msgVencimento = String.Empty;

            foreach (X509Certificate2 cert in store.Certificates)
            {
                if (cert.NotAfter <= DateTime.Today)
                    continue;

                var CNPJCertificado = ObterCNPJ(cert);

                // Padding to 14 digits lets a CNPJ given without leading zeros be compared with
                // the 14-character value from ObterCNPJ. Because the padding happens inside the
                // loop, an empty store leaves the unpadded value in the exception message.
                CNPJ = CNPJ.PadLeft(14, '0');

                if (CNPJCertificado.Substring(0, 8) == CNPJ.Substring(0, 8))
                {
                    certificado = cert;
                    break;
                }
            }

            // Both cases raise the same plain Exception: no certificate matches, or every matching
            // certificate has expired.
            if (certificado == null)
                throw new Exception("Certificado não encontrado ou expirado para o CNPJ " + CNPJ);

            // The warning starts once DateTime.Today, which is midnight, reaches NotAfter minus 15
            // days; the time of day in NotAfter therefore shifts the first warning day.
            DateTime validar = certificado.NotAfter.AddDays(-15);

            if (DateTime.Today >= validar)
                msgVencimento = String.Format("Certificado {0} expirará em {1:dd/MM/yyyy}", certificado.Subject, certificado.NotAfter);

            // MessageBox.Show is modal and blocks the calling thread until the user closes the
            // dialog.
            if (avisarVencimento && !String.IsNullOrEmpty(msgVencimento))
                MessageBox.Show(msgVencimento, "Atenção", MessageBoxButtons.OK, MessageBoxIcon.Warning);

            return (certificado, msgVencimento);
        }

        /// <summary>
        /// The extension route takes the first formatted line that starts with the OID and keeps
        /// the text after '='. It splits that text on spaces, skips the first two tokens, and
        /// decodes the next 14 hex tokens as UTF-8 characters. The Subject fallback splits on ':'
        /// and ','. For example, "CN=NAME:01234567000190, O=X" yields "01234567000190" as its
        /// second piece.
        /// </summary>
        public static string ObterCNPJ(X509Certificate2 certificado)
        {
            // Obtém o CNPJ do certificado a partir do OID 2.16.76.1.3.3 (conforme padrão ICP-Brasil)
            // e do campo Subject (caso a extensão não exista)

            string cnpj = String.Empty;

            // Obtém CNPJ a partir da extensão OID 2.16.76.1.3.3 (caso exista)
            foreach (X509Extension extension in certificado.Extensions)
            {
                // Format(true) renders the extension as multi-line text; splitting on both CR and
                // LF with RemoveEmptyEntries handles either line-ending style.
                string[] asnData = extension.Format(true).Split(new char[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);

                for (int i = 0; i < asnData.Length; i++)
                {
                    if (!asnData[i].Trim().StartsWith("2.16.76.1.3.3"))
                        continue;

                    string asnString = asnData[i].Substring(asnData[i].IndexOf('=') + 1);
                    string[] asnArray = asnString.Split(' ');

                    byte[] cnpjArray = new byte[14];
                    // At least 16 tokens must follow '='; fewer raises IndexOutOfRangeException,
                    // and a token that is not hex raises FormatException.
                    for (int x = 0; x < cnpjArray.Length; x++)
                        cnpjArray[x] = Convert.ToByte(asnArray[x + 2], 16);

                    cnpj = Encoding.UTF8.GetString(cnpjArray);
                    break;
                }

                if (!String.IsNullOrEmpty(cnpj))
                    break;
            }

            // Se não achou a extensão correta, obtém CNPJ a partir do campo Subject
            if (String.IsNullOrEmpty(cnpj))
            {
                string[] certInfo = certificado.Subject.Split(new char[] { ':', ',' }, StringSplitOptions.RemoveEmptyEntries);
                if (certInfo.Length > 1)
                    cnpj = certInfo[1].Trim().PadLeft(14, '0');
            }

            // The final pad guarantees a result of at least 14 characters, which the Substring(0,
            // 8) in ObterCertificado depends on.
            return cnpj.PadLeft(14, '0');
        }


        /// <summary>
        /// Decodes the Base64 input and copies the first element named tagAssinar into a standalone
        /// document. It signs that copy with RSA-SHA1, using enveloped and C14N transforms and
        /// embedding the certificate in KeyInfo. The computed Signature element is then appended
        /// inside the original document under known root elements, and the whole document goes back
        /// as Base64. The flag is true whenever the method returns; failures surface as exceptions.
        /// </summary>
        public static (bool, string) AssinarXml(string xmlb64, X509Certificate2 certificado, string tagAssinar, string idAssinar)
        {
            xmlb64 = Encoding.UTF8.GetString(Convert.FromBase64String(xmlb64));

            //Remove BOM
            if (xmlb64[0] == 65279)
            {
                xmlb64 = xmlb64.Substring(1);
            }

            // Whitespace is dropped at load, and xDoc2 is built from this already compacted text,
            // so the digest covers the same markup that ends up in the returned XML.
            XmlDocument xDoc = new XmlDocument() { PreserveWhitespace = false };

            xDoc.LoadXml(xmlb64);            

            XmlNode xNo = null;

            // Assina o XML
            if (xDoc.GetElementsByTagName(tagAssinar).Count > 0)
                xNo = xDoc.GetElementsByTagName(tagAssinar)[0];

            var xDoc2 = new XmlDocument();

            // Signing a standalone copy means a "#id" reference is resolved only within the
            // extracted element.
            xDoc2.LoadXml(xNo?.OuterXml);

            SignedXml signedXml = new(xDoc2) { SigningKey = certificado.GetRSAPrivateKey() };

            signedXml.SignedInfo.SignatureMethod = "http://www.w3.org/2000/09/xmldsig#rsa-sha1";

            Reference reference = null;
            //Se for nulo for retorna o xml completo para assinar
            if (String.IsNullOrEmpty(idAssinar))
            {
                reference = new Reference("") { DigestMethod = "http://www.w3.org/2000/09/xmldsig#sha1" };
            }
            else
            {
                // The reference "#" + idAssinar points at the element whose Id attribute equals
                // idAssinar; an empty reference signs the whole copied document.
                reference = new Reference("#" + idAssinar) { DigestMethod = "http://www.w3.org/2000/09/xmldsig#sha1" };
            }

            // The enveloped transform keeps the Signature element out of its own digest once it is
            // placed inside the signed content. C14N then normalizes the markup before hashing.
            XmlDsigEnvelopedSignatureTransform transform1 = new XmlDsigEnvelopedSignatureTransform();

            reference.AddTransform(transform1);

            XmlDsigC14NTransform transform2 = new XmlDsigC14NTransform();

            reference.AddTransform(transform2);

            signedXml.AddReference(reference);

            KeyInfo keyInfo = new KeyInfo();
            keyInfo.AddClause(new KeyInfoX509Data(certificado));
            signedXml.KeyInfo = keyInfo;

            certificado.Reset();
            signedXml.ComputeSignature();   // <-- pode ocorrer erro criptografico aqui...

            XmlElement xmlDigitalSignature = signedXml.GetXml();

            // Referenciando o prefixo padrão da assinatura digital no XML da NFe
            XmlElement xmlSignature = xDoc.CreateElement("Signature", "http://www.w3.org/2000/09/xmldsig#");

            xmlSignature.InnerXml = xmlDigitalSignature.InnerXml;

            // Whitespace-only nodes were discarded at load, so each root child here is cast to
            // XmlElement; a comment or text child would fail that cast.
            foreach (XmlElement elem in xDoc.DocumentElement.ChildNodes)
            {
                if (elem.Name == "NFe")
                {
                    elem.AppendChild(xmlSignature);
                }
            }

            // The same xmlSignature node is appended in every loop, and AppendChild moves a node
            // that already has a parent. The signature therefore ends up only under the last
            // matching element, in loop order.
            foreach (XmlElement elem in xDoc.GetElementsByTagName("cancNFe"))
            {
                elem.AppendChild(xmlSignature);
            }
            foreach (XmlElement elem in xDoc.GetElementsByTagName("inutNFe"))
            {
                elem.AppendChild(xmlSignature);
            }
            foreach (XmlElement elem in xDoc.GetElementsByTagName("evento"))
            {
                elem.AppendChild(xmlSignature);
            }
            foreach (XmlElement elem in xDoc.GetElementsByTagName("MDFe"))
            {
                elem.AppendChild(xmlSignature);
            }
            foreach (XmlElement elem in xDoc.GetElementsByTagName("eventoMDFe"))
            {
                elem.AppendChild(xmlSignature);
            }
            foreach (XmlElement elem in xDoc.GetElementsByTagName("PedidoEnvioLoteRPS"))
            {
                elem.AppendChild(xmlSignature);
            }
            foreach (XmlElement elem in xDoc.GetElementsByTagName("DPS"))
            {
                elem.AppendChild(xmlSignature);
            }
            foreach (XmlElement elem in xDoc.GetElementsByTagName("PedidoCancelamentoNFe"))
            {
                elem.AppendChild(xmlSignature);
            }
            foreach (XmlElement elem in xDoc.GetElementsByTagName("pedRegEvento"))
            {
                elem.AppendChild(xmlSignature);
            }

            xmlb64 = xDoc.InnerXml;
            // Encoding.UTF8.GetBytes emits no byte-order mark, so the returned Base64 decodes to
            // text without one.
            xmlb64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(xmlb64));

            return (true, xmlb64);
        }
             
        public static byte[] GZipCompress(byte[] conteudo)
        {
            using var mso = new MemoryStream();
            // The inner using block must end before ToArray. Disposing the GZipStream writes the
            // final compressed block and the gzip footer into mso, and reading mso earlier would
            // yield truncated output.
            using (var gs = new System.IO.Compression.GZipStream(mso, System.IO.Compression.CompressionMode.Compress))
            using (MemoryStream msi = new MemoryStream(conteudo))
            {
                msi.CopyTo(gs);
            }
            return mso.ToArray();
        }

        public static byte[] GZipCompress(string conteudo)
        {
            // UTF-8 without a byte-order mark is what gets compressed.
            var data = Encoding.UTF8.GetBytes(conteudo);
            return GZipCompress(data);
        }

        /// <summary>
        /// Posts the message once with the certificate attached for TLS 1.2 or 1.3 client
        /// authentication. The SOAPAction header is added only when soapAction is given. The call
        /// blocks until the response body is read. The body is logged before the status check, so
        /// error responses are recorded too. Any failure is logged together with its inner
        /// exceptions and then rethrown.
        /// </summary>
        public static string SoapRequest(int empresa, string url, string mensagemXml, X509Certificate2 certificado, string soapAction = null, string contentType = "application/soap+xml")
        {
            var machineName = Environment.MachineName;
            var applicationName = $"APP-ASSINADOR-{machineName}";
            try
            {
                Log.Verbose("SoapRequest - Empresa: {empresa} {applicationName} {url} request {mensagemXml}", empresa, applicationName, url, mensagemXml);
                var handler = new HttpClientHandler
                {
                    ClientCertificateOptions = ClientCertificateOption.Manual,
                    SslProtocols = System.Security.Authentication.SslProtocols.Tls12 | System.Security.Authentication.SslProtocols.Tls13
                };

                handler.ClientCertificates.Add(certificado);
               
                // Disposing the HttpClient also disposes the handler, so neither the handler nor
                // the client is reused across calls.
                using var httpClient = new HttpClient(handler);

                if (!String.IsNullOrEmpty(soapAction))
                    httpClient.DefaultRequestHeaders.Add("SOAPAction", soapAction);

                var content = new StringContent(mensagemXml, Encoding.UTF8, contentType);
               
                // Blocking on .Result wraps a failed send in AggregateException, with the cause as
                // its inner exception. Only EnsureSuccessStatusCode below raises
                // HttpRequestException directly.
                var response = httpClient.PostAsync(url, content).Result;
                var resultado = response.Content.ReadAsStringAsync().Result;
                Log.Verbose("SoapRequest - Empresa: {empresa} {applicationName} {url} response {StatusCode}: {resultado}", empresa, applicationName, url, response.StatusCode, resultado);
                response.EnsureSuccessStatusCode();

                return resultado;
            }
            catch (Exception ex)
            {
                Log.Warning("SoapRequest - 1 - Empresa: {empresa} {applicationName} {url} {Message} {StackTrace}", empresa, applicationName, url, ex.Message , ex.StackTrace);
                if (ex.InnerException != null) Log.Warning("SoapRequest - 2 - Empresa: {empresa} {applicationName} {url} {Message} {StackTrace}", empresa, applicationName, url, ex.InnerException.Message, ex.InnerException.StackTrace);
                if (ex.InnerException?.InnerException != null) Log.Warning("SoapRequest - 3 - Empresa: {empresa} {applicationName} {url} {Message} {StackTrace}", empresa, applicationName, url, ex.InnerException.InnerException.Message, ex.InnerException.InnerException.StackTrace);
                if (ex.InnerException?.InnerException?.InnerException != null) Log.Warning("SoapRequest - 4 - Empresa: {empresa} {applicationName} {url} {Message} {StackTrace}", empresa, applicationName, url, ex.InnerException.InnerException.InnerException.Message, ex.InnerException.InnerException.InnerException.StackTrace);
                if (ex.InnerException?.InnerException?.InnerException != null) Log.Warning("SoapRequest - 5 - Empresa: {empresa} {applicationName} {url} {Message} {StackTrace}", empresa, applicationName, url, ex.InnerException.InnerException.InnerException.Message, ex.InnerException.InnerException.InnerException.StackTrace);
                if (ex.InnerException?.InnerException?.InnerException?.InnerException != null) Log.Warning("SoapRequest - 6 - Empresa: {empresa} {applicationName} {url} {Message} {StackTrace}", empresa, applicationName, url, ex.InnerException.InnerException.InnerException?.InnerException.Message, ex.InnerException.InnerException.InnerException?.InnerException.StackTrace);
                if (ex.InnerException?.InnerException?.InnerException?.InnerException?.InnerException != null) Log.Warning("SoapRequest - 7 - Empresa: {empresa} {applicationName} {url} {Message} {StackTrace}", empresa, applicationName, url, ex.InnerException.InnerException.InnerException?.InnerException?.InnerException.Message, ex.InnerException.InnerException.InnerException?.InnerException?.InnerException.StackTrace);
                // A bare throw keeps the original exception and its stack trace for the caller.
                throw;
            }
        }

        /// <summary>
        /// Multiline makes ^ match at every line start, so a declaration beginning any line is
        /// removed along with its surrounding whitespace. For example, "&lt;?xml
        /// version=\"1.0\"?&gt;\r\n&lt;a/&gt;" becomes "&lt;a/&gt;". Null, empty or whitespace-only
        /// input is returned as is.
        /// </summary>
        public static string RemoveXmlDeclarations(string xmlContent)
        {
            if (string.IsNullOrWhiteSpace(xmlContent))
                return xmlContent;

            return System.Text.RegularExpressions.Regex.Replace(
                xmlContent,
                @"^\s*<\?xml\s+[^>]*\?>\s*",
                string.Empty,
                System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Multiline);
        }
    }
}
