// Stand-in dos web services da NFS-e: SEFIN Nacional, ADN (DANFSe) e Prefeitura de São Paulo.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Xml;

namespace Weltelin.Stubs.Fisco
{
    public static partial class Fisco
    {
        private const string NsNfse = "http://www.sped.fazenda.gov.br/nfse";
        private const string NsPmsp = "http://www.prefeitura.sp.gov.br/nfe";

        /// <summary>NFS-e emitidas na SEFIN: chave → XML; DPS já usadas; NFS-e da Prefeitura: número → cancelada.</summary>
        private static readonly Dictionary<string, string> NfseSefin = new Dictionary<string, string>();
        private static readonly HashSet<string> DpsUsadas = new HashSet<string>();
        private static readonly Dictionary<string, bool> NfsePrefeitura = new Dictionary<string, bool>();
        private static int numeroNfse;

        private static Resposta Json(int status, object corpo) => Resposta.Texto(JsonSerializer.Serialize(corpo), status, "application/json");

        private static string CampoJson(string json, string campo) => JsonDocument.Parse(json).RootElement.GetProperty(campo).GetString();

        private static Resposta Sefin(string caminho, string corpo)
        {
            var partes = caminho.Trim('/').Split('/');
            if (partes.Length == 2)
            {
                var doc = Carregar(Encoding.UTF8.GetString(Gunzip(Convert.FromBase64String(CampoJson(corpo, "dpsXmlGZipB64")))));
                var inf = Elemento(doc, "infDPS");
                var cert = ConferirAssinatura(Elemento(doc, "DPS"));
                if (cert == null)
                    return Json(400, new { erros = new[] { new { codigo = "E0714", descricao = "Assinatura digital da DPS invalida" } } });
                if (CnpjBase(cert) != Texto(Elemento(doc, "prest"), "CNPJ").Substring(0, 8))
                    return Json(400, new { erros = new[] { new { codigo = "E0715", descricao = "CNPJ do prestador difere do certificado digital" } } });
                if (!DpsUsadas.Add(inf.GetAttribute("Id")))
                    return Json(400, new { erros = new[] { new { codigo = "E0014", descricao = "DPS ja utilizada para emissao de NFS-e" } } });

                var numero = ++numeroNfse;
                var chave = Texto(doc, "cLocEmi") + "2" + "2" + Texto(Elemento(doc, "prest"), "CNPJ") + numero.ToString().PadLeft(13, '0') + DateTime.Today.ToString("yyMM") + "000000001";
                chave += Enumerable.Range(0, chave.Length).Sum(i => (chave[i] - '0') * (i % 8 + 2)) % 10;
                var nfse = $"<NFSe xmlns=\"{NsNfse}\" versao=\"1.00\"><infNFSe Id=\"NFS{chave}\"><nNFSe>{numero}</nNFSe><dhProc>{Agora}</dhProc><cStat>100</cStat>{doc.DocumentElement.OuterXml}</infNFSe></NFSe>";
                NfseSefin[chave] = nfse;
                return Json(201, new { chaveAcesso = chave, idDps = inf.GetAttribute("Id"), nfseXmlGZipB64 = Gzip64(nfse) });
            }

            // nfse/{id}/eventos
            var pedido = Carregar(Encoding.UTF8.GetString(Gunzip(Convert.FromBase64String(CampoJson(corpo, "pedidoRegistroEventoXmlGZipB64")))));
            var chNfse = Texto(pedido, "chNFSe");
            if (ConferirAssinatura(Elemento(pedido, "pedRegEvento")) == null)
                return Json(400, new { erro = new[] { new { codigo = "E0714", descricao = "Assinatura digital do pedido invalida" } } });
            if (!NfseSefin.ContainsKey(chNfse))
                return Json(404, new { erro = new[] { new { codigo = "E1235", descricao = "NFS-e nao encontrada" } } });
            // The event is always recorded as sequence 1 with a fixed type in its Id, whatever the
            // pedido asks. The NFS-e is not marked as cancelled, so a repeated event for the same
            // key succeeds again. The national service records the requested event and rejects a
            // repeated cancellation.
            var evento = $"<evento xmlns=\"{NsNfse}\" versao=\"1.00\"><infEvento Id=\"EVT{chNfse}101101001\"><verAplic>SEFIN-STAND-IN</verAplic><ambGer>2</ambGer><nSeqEvento>1</nSeqEvento>"
                + $"<dhProc>{Agora}</dhProc><nDFe>{NovoProtocolo()}</nDFe>{pedido.DocumentElement.OuterXml}</infEvento></evento>";
            return Json(201, new { eventoXmlGZipB64 = Gzip64(evento) });
        }

        /// <summary>DANFSe em PDF (uma página com a chave) da NFS-e emitida; 404 para a desconhecida.</summary>
        private static Resposta Danfse(string chave)
        {
            if (!NfseSefin.ContainsKey(chave)) return Resposta.Texto("NFS-e nao encontrada", 404, "text/plain");
            var conteudo = $"BT /F1 16 Tf 50 780 Td (DANFSe - Documento Auxiliar da NFS-e) Tj 0 -24 Td /F1 11 Tf (Chave de acesso: {chave}) Tj ET";
            var objetos = new[]
            {
                "<</Type/Catalog/Pages 2 0 R>>",
                "<</Type/Pages/Kids[3 0 R]/Count 1>>",
                "<</Type/Page/Parent 2 0 R/MediaBox[0 0 595 842]/Resources<</Font<</F1 4 0 R>>>>/Contents 5 0 R>>",
                "<</Type/Font/Subtype/Type1/BaseFont/Helvetica>>",
                $"<</Length {conteudo.Length}>>\nstream\n{conteudo}\nendstream",
            };
            var pdf = new StringBuilder("%PDF-1.4\n");
            var posicoes = new List<int>();
            for (int i = 0; i < objetos.Length; i++)
            {
                posicoes.Add(pdf.Length);
                pdf.Append($"{i + 1} 0 obj\n{objetos[i]}\nendobj\n");
            }
            int xref = pdf.Length;
            pdf.Append($"xref\n0 {objetos.Length + 1}\n0000000000 65535 f \n");
            foreach (var p in posicoes) pdf.Append(p.ToString("0000000000") + " 00000 n \n");
            pdf.Append($"trailer\n<</Size {objetos.Length + 1}/Root 1 0 R>>\nstartxref\n{xref}\n%%EOF\n");
            return new Resposta { Tipo = "application/pdf", Corpo = Encoding.ASCII.GetBytes(pdf.ToString()) };
        }

        // ---------- Prefeitura de São Paulo ----------

        private static bool HashConfere(X509Certificate2 cert, string texto, string assinaturaB64)
            => cert.GetRSAPublicKey().VerifyData(Encoding.ASCII.GetBytes(texto), Convert.FromBase64String(assinaturaB64), HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1);

        private static Resposta Prefeitura(XmlDocument soap)
        {
            var pedido = (XmlElement)soap.GetElementsByTagName("Body", "http://www.w3.org/2003/05/soap-envelope")[0].FirstChild;
            var mensagem = Carregar(Texto(pedido, "MensagemXML"));
            var raiz = mensagem.DocumentElement;
            var cert = ConferirAssinatura(raiz);
            var erros = new List<(string, string)>();
            string corpo = string.Empty;

            if (cert == null) erros.Add(("1057", "Assinatura digital da mensagem invalida"));
            else if (CnpjBase(cert) != Texto(Elemento(raiz, "CPFCNPJRemetente"), "CNPJ").Substring(0, 8))
                erros.Add(("1213", "CNPJ do remetente nao autorizado pelo certificado digital"));
            else if (pedido.LocalName == "CancelamentoNFeRequest")
            {
                foreach (XmlElement detalhe in raiz.GetElementsByTagName("Detalhe"))
                {
                    var numero = Texto(detalhe, "NumeroNFe");
                    if (!HashConfere(cert, Servidor.TextoAssinaturaCancelamento(detalhe), Texto(detalhe, "AssinaturaCancelamento")))
                        erros.Add(("1206", "Assinatura de cancelamento da NFS-e " + numero + " incorreta"));
                    else if (!NfsePrefeitura.TryGetValue(numero, out var cancelada) || cancelada)
                        erros.Add(("1305", "NFS-e " + numero + " inexistente ou ja cancelada"));
                }
                if (erros.Count == 0)
                    foreach (XmlElement detalhe in raiz.GetElementsByTagName("Detalhe"))
                        NfsePrefeitura[Texto(detalhe, "NumeroNFe")] = true;
            }
            else
            {
                foreach (XmlElement rps in raiz.GetElementsByTagName("RPS"))
                    if (!HashConfere(cert, Servidor.TextoAssinaturaRps(rps), Texto(rps, "Assinatura")))
                        erros.Add(("1206", "Assinatura do RPS " + Texto(rps, "NumeroRPS") + " incorreta"));
                // Only EnvioLoteRPSRequest issues notes in this stub. Any other request, including
                // a single EnvioRPS or a query, only has its RPS signatures checked and gets an
                // empty successful body. The Prefeitura service issues the note for EnvioRPS and
                // returns note data for queries.
                if (erros.Count == 0 && pedido.LocalName == "EnvioLoteRPSRequest")
                {
                    foreach (XmlElement rps in raiz.GetElementsByTagName("RPS"))
                    {
                        var numero = (++numeroNfse).ToString();
                        NfsePrefeitura[numero] = false;
                        corpo += $"<ChaveNFeRPS xmlns=\"\"><ChaveNFe><InscricaoPrestador>{Texto(rps, "InscricaoPrestador")}</InscricaoPrestador><NumeroNFe>{numero}</NumeroNFe>"
                            + $"<CodigoVerificacao>{((uint)(numero + Texto(rps, "NumeroRPS")).GetHashCode() % 100000000):X8}</CodigoVerificacao></ChaveNFe>{Elemento(rps, "ChaveRPS").OuterXml}</ChaveNFeRPS>";
                    }
                }
            }

            bool sucesso = erros.Count == 0;
            var nome = pedido.LocalName.Replace("Request", string.Empty);
            var cabecalho = $"<Cabecalho xmlns=\"\" Versao=\"1\"><Sucesso>{(sucesso ? "true" : "false")}</Sucesso>"
                + (nome == "CancelamentoNFe" ? "" : $"<InformacoesLote><NumeroLote>{NovoProtocolo()}</NumeroLote><DataEnvioLote>{DateTime.Now:yyyy-MM-ddTHH:mm:ss}</DataEnvioLote><QtdNotasProcessadas>{raiz.GetElementsByTagName("RPS").Count}</QtdNotasProcessadas></InformacoesLote>")
                + "</Cabecalho>";
            var errosXml = string.Concat(erros.Select(e => $"<Erro xmlns=\"\"><Codigo>{e.Item1}</Codigo><Descricao>{e.Item2}</Descricao></Erro>"));
            // O retorno vai sem declaração XML
            var retorno = $"<Retorno{nome} xmlns=\"{NsPmsp}\">{cabecalho}{(sucesso ? corpo : errosXml)}</Retorno{nome}>";
            return Resposta.Texto("<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://www.w3.org/2003/05/soap-envelope\"><soap:Body>"
                + $"<{nome}Response xmlns=\"{NsPmsp}\"><RetornoXML>{SecurityElement.Escape(retorno)}</RetornoXML></{nome}Response></soap:Body></soap:Envelope>", 200, "application/soap+xml; charset=utf-8");
        }
    }
}
