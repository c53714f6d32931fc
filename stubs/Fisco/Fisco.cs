// Stand-in dos web services fiscais, em http://localhost (padrão 8091), para rodar e testar o Weltelin ERP NFe
// Starter nesta máquina: SEFAZ NF-e 4.00 (/NFeAutorizacao4, /NFeRetAutorizacao4, /NFeRecepcaoEvento4),
// SVRS MDF-e (/MDFeRecepcaoSinc, /MDFeRecepcaoEvento), SEFIN Nacional (/sefin/nfse, /sefin/nfse/{id}/eventos),
// ADN (/adn/danfse/{chave}) e Prefeitura de São Paulo (/pmsp/lotenfe.asmx). Confere as assinaturas XML com o
// certificado que elas trazem e guarda em memória o que autorizou.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Threading;
using System.Xml;

namespace Weltelin.Stubs.Fisco
{
    public static partial class Fisco
    {
        /// <summary>
        /// Serializes every request under one lock, routes it by path to a handler, and answers in
        /// SEFAZ style; the NF-e and MDF-e handlers check the XML signature and the emitter's CNPJ
        /// base against the embedded certificate before granting a status code and protocol.
        /// Authorized keys, receipts and event Ids live only in these static in-memory collections,
        /// so a receipt issued by NFeAutorizacao is found by NFeRetAutorizacao only within the same
        /// running process.
        /// </summary>
        private const string NsNfe = "http://www.portalfiscal.inf.br/nfe";
        private const string NsMdfe = "http://www.portalfiscal.inf.br/mdfe";
        private static readonly object Trava = new object();
        private static long sequencia = 135000000000000;

        /// <summary>NF-e autorizadas: chave → número do recibo; recibo → protNFe.</summary>
        private static readonly Dictionary<string, string> NFeAutorizadas = new Dictionary<string, string>();
        private static readonly Dictionary<string, string> Recibos = new Dictionary<string, string>();
        private static readonly HashSet<string> MDFeAutorizados = new HashSet<string>();
        private static readonly HashSet<string> EventosRegistrados = new HashSet<string>();

        public static void Main(string[] args)
        {
            int porta = args.Length > 0 ? int.Parse(args[0]) : 8091;
            Iniciar(porta);
            Console.WriteLine("Web services fiscais (stand-in) em http://localhost:{0}/", porta);
            Thread.Sleep(Timeout.Infinite);
        }

        public static System.Net.HttpListener Iniciar(int porta) => Servidor.Iniciar(porta, Atender);

        /// <summary>
        /// The HTTP method is ignored: any verb on a known path is handled as if it were the POST
        /// the real services expect.
        /// </summary>
        private static Resposta Atender(string metodo, string caminho, string corpo)
        {
            lock (Trava)
            {
                switch (caminho)
                {
                    case "/NFeAutorizacao4": return Soap("NFeAutorizacao4", NsNfe, NFeAutorizacao(Carregar(corpo)));
                    case "/NFeRetAutorizacao4": return Soap("NFeRetAutorizacao4", NsNfe, NFeRetAutorizacao(Carregar(corpo)));
                    case "/NFeRecepcaoEvento4": return Soap("NFeRecepcaoEvento4", NsNfe, NFeRecepcaoEvento(Carregar(corpo)));
                    case "/MDFeRecepcaoSinc": return Soap("MDFeRecepcaoSinc", NsMdfe, MDFeRecepcaoSinc(Carregar(corpo)));
                    case "/MDFeRecepcaoEvento": return Soap("MDFeRecepcaoEvento", NsMdfe, MDFeRecepcaoEvento(Carregar(corpo)));
                    case "/pmsp/lotenfe.asmx": return Prefeitura(Carregar(corpo));
                }
                if (caminho.StartsWith("/sefin/nfse")) return Sefin(caminho, corpo);
                if (caminho.StartsWith("/adn/danfse/")) return Danfse(caminho.Substring("/adn/danfse/".Length));
                return Resposta.Texto("Serviço não encontrado", 404, "text/plain");
            }
        }

        // ---------- comum ----------

        private static XmlDocument Carregar(string xml)
        {
            var doc = new XmlDocument();
            doc.LoadXml(xml);
            return doc;
        }

        private static XmlElement Elemento(XmlNode no, string nome)
            => (no is XmlDocument d ? d.GetElementsByTagName(nome) : ((XmlElement)no).GetElementsByTagName(nome)).Cast<XmlElement>().FirstOrDefault();

        private static string Texto(XmlNode no, string nome) => Elemento(no, nome)?.InnerText;

        private static string NovoProtocolo() => (++sequencia).ToString();
        /// <summary>
        /// The -03:00 offset is glued to local clock time whatever the machine's time zone, so
        /// outside UTC-3 the stated instant is off by the zone difference.
        /// </summary>
        private static string Agora => DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + "-03:00";

        private static Resposta Soap(string servico, string ns, string resultado)
            => Resposta.Texto("<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://www.w3.org/2003/05/soap-envelope\"><soap:Body>"
                + $"<{(ns == NsNfe ? "nfe" : "mdfe")}ResultMsg xmlns=\"{ns}/wsdl/{servico}\">{resultado}</{(ns == NsNfe ? "nfe" : "mdfe")}ResultMsg></soap:Body></soap:Envelope>",
                200, "application/soap+xml; charset=utf-8");

        /// <summary>
        /// Confere a assinatura XML filha do elemento, com o certificado que ela traz. Devolve o certificado,
        /// ou null quando não há assinatura ou ela não confere.
        /// </summary>
        private static X509Certificate2 ConferirAssinatura(XmlElement assinado)
        {
            if (assinado == null || !assinado.ChildNodes.OfType<XmlElement>().Any(e => e.LocalName == "Signature")) return null;
            var doc = new XmlDocument { PreserveWhitespace = true };
            doc.LoadXml(assinado.OuterXml);
            var sx = new SignedXml(doc);
            sx.LoadXml(doc.DocumentElement.ChildNodes.OfType<XmlElement>().Last(e => e.LocalName == "Signature"));
            var cert = sx.KeyInfo.OfType<KeyInfoX509Data>().SelectMany(d => d.Certificates.Cast<X509Certificate2>()).FirstOrDefault();
            // Only the signature math is verified (verifySignatureOnly is true); unlike SEFAZ, the
            // certificate's chain, validity and revocation are never checked.
            return cert != null && sx.CheckSignature(cert, true) ? cert : null;
        }

        private static string CnpjBase(X509Certificate2 cert) => cert.Subject.Split(':').Last().Trim().PadLeft(14, '0').Substring(0, 8);

        private static byte[] Gunzip(byte[] dados)
        {
            using var gz = new GZipStream(new MemoryStream(dados), CompressionMode.Decompress);
            using var ms = new MemoryStream();
            gz.CopyTo(ms);
            return ms.ToArray();
        }

        private static string Gzip64(string texto)
        {
            using var ms = new MemoryStream();
            using (var gz = new GZipStream(ms, CompressionMode.Compress))
            {
                var b = Encoding.UTF8.GetBytes(texto);
                gz.Write(b, 0, b.Length);
            }
            return Convert.ToBase64String(ms.ToArray());
        }

        // ---------- SEFAZ NF-e ----------

        private static string NFeAutorizacao(XmlDocument doc)
        {
            var nfe = Elemento(doc, "NFe");
            var chave = Elemento(doc, "infNFe").GetAttribute("Id").Substring(3);
            var emitente = Texto(Elemento(doc, "emit"), "CNPJ");
            var cert = ConferirAssinatura(nfe);
            string cStat, xMotivo, nProt = string.Empty;
            if (cert == null) (cStat, xMotivo) = ("297", "Rejeicao: Assinatura difere do calculado");
            else if (CnpjBase(cert) != emitente.Substring(0, 8)) (cStat, xMotivo) = ("213", "Rejeicao: CNPJ-Base do Emitente difere do CNPJ-Base do Certificado Digital");
            else if (NFeAutorizadas.TryGetValue(chave, out var recibo)) (cStat, xMotivo) = ("204", "Rejeicao: Duplicidade de NF-e [nRec:" + recibo + "]");
            else (cStat, xMotivo, nProt) = ("100", "Autorizado o uso da NF-e", NovoProtocolo());

            // tpAmb is always 2, whatever environment the request declares.
            var prot = $"<protNFe versao=\"4.00\"><infProt><tpAmb>2</tpAmb><verAplic>SEFAZ-STAND-IN</verAplic><chNFe>{chave}</chNFe><dhRecbto>{Agora}</dhRecbto>"
                + (nProt.Length > 0 ? $"<nProt>{nProt}</nProt>" : "") + $"<cStat>{cStat}</cStat><xMotivo>{xMotivo}</xMotivo></infProt></protNFe>";
            if (cStat == "100")
            {
                var nRec = NovoProtocolo();
                NFeAutorizadas[chave] = nRec;
                Recibos[nRec] = prot;
            }
            // Every lot gets cStat 104 with its protNFe inline, as in synchronous mode, regardless
            // of the indSinc requested, and only the first NFe in the lot is checked and answered.
            return $"<retEnviNFe xmlns=\"{NsNfe}\" versao=\"4.00\"><tpAmb>2</tpAmb><verAplic>SEFAZ-STAND-IN</verAplic><cStat>104</cStat><xMotivo>Lote processado</xMotivo><dhRecbto>{Agora}</dhRecbto>{prot}</retEnviNFe>";
        }

        private static string NFeRetAutorizacao(XmlDocument doc)
        {
            var nRec = Texto(doc, "nRec");
            return Recibos.TryGetValue(nRec, out var prot)
                ? $"<retConsReciNFe xmlns=\"{NsNfe}\" versao=\"4.00\"><tpAmb>2</tpAmb><verAplic>SEFAZ-STAND-IN</verAplic><nRec>{nRec}</nRec><cStat>104</cStat><xMotivo>Lote processado</xMotivo>{prot}</retConsReciNFe>"
                : $"<retConsReciNFe xmlns=\"{NsNfe}\" versao=\"4.00\"><tpAmb>2</tpAmb><verAplic>SEFAZ-STAND-IN</verAplic><nRec>{nRec}</nRec><cStat>106</cStat><xMotivo>Rejeicao: Lote nao localizado</xMotivo></retConsReciNFe>";
        }

        private static string NFeRecepcaoEvento(XmlDocument doc)
        {
            // Justificativa ou correção com menos de 15 caracteres não passa no schema: o lote todo é rejeitado, sem retEvento
            if (new[] { "xJust", "xCorrecao" }.Any(nome => Texto(doc, nome)?.Trim().Length < 15))
                return $"<retEnvEvento xmlns=\"{NsNfe}\" versao=\"1.00\"><idLote>{Texto(doc, "idLote")}</idLote><tpAmb>2</tpAmb><verAplic>SEFAZ-STAND-IN</verAplic><cStat>215</cStat><xMotivo>Rejeicao: Falha no schema XML</xMotivo></retEnvEvento>";
            var retornos = new StringBuilder();
            foreach (XmlElement evento in doc.GetElementsByTagName("evento"))
            {
                var inf = Elemento(evento, "infEvento");
                string id = inf.GetAttribute("Id"), chave = Texto(inf, "chNFe"), cStat, xMotivo, nProt = string.Empty;
                if (ConferirAssinatura(evento) == null) (cStat, xMotivo) = ("297", "Rejeicao: Assinatura difere do calculado");
                else if (!NFeAutorizadas.ContainsKey(chave)) (cStat, xMotivo) = ("217", "Rejeicao: NF-e nao consta na base de dados da SEFAZ");
                else if (EventosRegistrados.Contains(id)) (cStat, xMotivo) = ("573", "Rejeicao: Duplicidade de Evento");
                else (cStat, xMotivo, nProt) = ("135", "Evento registrado e vinculado a NF-e", NovoProtocolo());
                if (cStat == "135") EventosRegistrados.Add(id);
                retornos.Append($"<retEvento versao=\"1.00\"><infEvento><tpAmb>2</tpAmb><verAplic>SEFAZ-STAND-IN</verAplic><cOrgao>{Texto(inf, "cOrgao")}</cOrgao><cStat>{cStat}</cStat><xMotivo>{xMotivo}</xMotivo>"
                    + $"<chNFe>{chave}</chNFe><tpEvento>{Texto(inf, "tpEvento")}</tpEvento><nSeqEvento>{Texto(inf, "nSeqEvento")}</nSeqEvento><dhRegEvento>{Agora}</dhRegEvento>"
                    + (nProt.Length > 0 ? $"<nProt>{nProt}</nProt>" : "") + "</infEvento></retEvento>");
            }
            return $"<retEnvEvento xmlns=\"{NsNfe}\" versao=\"1.00\"><idLote>{Texto(doc, "idLote")}</idLote><tpAmb>2</tpAmb><verAplic>SEFAZ-STAND-IN</verAplic><cStat>128</cStat><xMotivo>Lote de Evento Processado</xMotivo>{retornos}</retEnvEvento>";
        }

        // ---------- SVRS MDF-e ----------

        private static string MDFeRecepcaoSinc(XmlDocument soap)
        {
            var doc = Carregar(Encoding.UTF8.GetString(Gunzip(Convert.FromBase64String(Texto(soap, "mdfeDadosMsg").Trim()))));
            var chave = Elemento(doc, "infMDFe").GetAttribute("Id").Substring(4);
            var cert = ConferirAssinatura(Elemento(doc, "MDFe"));
            string cStat, xMotivo, nProt = string.Empty;
            if (cert == null) (cStat, xMotivo) = ("297", "Rejeicao: Assinatura difere do calculado");
            else if (CnpjBase(cert) != Texto(Elemento(doc, "emit"), "CNPJ").Substring(0, 8)) (cStat, xMotivo) = ("213", "Rejeicao: CNPJ-Base do Emitente difere do CNPJ-Base do Certificado Digital");
            else if (MDFeAutorizados.Contains(chave)) (cStat, xMotivo) = ("204", "Rejeicao: Duplicidade de MDF-e");
            else (cStat, xMotivo, nProt) = ("100", "Autorizado o uso do MDF-e", NovoProtocolo());
            if (cStat == "100") MDFeAutorizados.Add(chave);
            return $"<retMDFe xmlns=\"{NsMdfe}\" versao=\"3.00\"><tpAmb>2</tpAmb><verAplic>SVRS-STAND-IN</verAplic><cStat>{cStat}</cStat><xMotivo>{xMotivo}</xMotivo>"
                + $"<protMDFe versao=\"3.00\"><infProt><tpAmb>2</tpAmb><verAplic>SVRS-STAND-IN</verAplic><chMDFe>{chave}</chMDFe><dhRecbto>{Agora}</dhRecbto>"
                + (nProt.Length > 0 ? $"<nProt>{nProt}</nProt>" : "") + $"<cStat>{cStat}</cStat><xMotivo>{xMotivo}</xMotivo></infProt></protMDFe></retMDFe>";
        }

        private static string MDFeRecepcaoEvento(XmlDocument soap)
        {
            var evento = Elemento(soap, "eventoMDFe");
            var inf = Elemento(evento, "infEvento");
            string id = inf.GetAttribute("Id"), chave = Texto(inf, "chMDFe"), cStat, xMotivo, nProt = string.Empty;
            if (ConferirAssinatura(evento) == null) (cStat, xMotivo) = ("297", "Rejeicao: Assinatura difere do calculado");
            else if (!MDFeAutorizados.Contains(chave)) (cStat, xMotivo) = ("217", "Rejeicao: MDF-e nao consta na base de dados da SEFAZ");
            else if (EventosRegistrados.Contains(id)) (cStat, xMotivo) = ("631", "Rejeicao: Duplicidade de evento");
            else (cStat, xMotivo, nProt) = ("135", "Evento registrado e vinculado a MDF-e", NovoProtocolo());
            if (cStat == "135") EventosRegistrados.Add(id);
            return $"<retEventoMDFe xmlns=\"{NsMdfe}\" versao=\"3.00\"><infEvento><tpAmb>2</tpAmb><verAplic>SVRS-STAND-IN</verAplic><cOrgao>{Texto(inf, "cOrgao")}</cOrgao>"
                + $"<cStat>{cStat}</cStat><xMotivo>{xMotivo}</xMotivo><chMDFe>{chave}</chMDFe><tpEvento>{Texto(inf, "tpEvento")}</tpEvento><nSeqEvento>{Texto(inf, "nSeqEvento")}</nSeqEvento>"
                + $"<dhRegEvento>{Agora}</dhRegEvento>" + (nProt.Length > 0 ? $"<nProt>{nProt}</nProt>" : "") + "</infEvento></retEventoMDFe>";
        }
    }
}
