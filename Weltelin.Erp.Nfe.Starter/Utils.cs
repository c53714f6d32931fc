using Serilog;
using System;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Telerik.Reporting;
using Telerik.Reporting.Drawing;

namespace Weltelin.ERP.NFE.Starter
{
    public static class Utils
    {
        /// <summary>
        /// Remove os acentos do texto (a SEFAZ não aceita acentos na justificativa).
        /// </summary>
        public static string RemoverAcento(string texto)
        {
            if (string.IsNullOrEmpty(texto))
                return texto;

            var sb = new StringBuilder();
            // FormD splits "é" into "e" plus a combining accent, and the accent is a
            // NonSpacingMark, so only "e" stays. "ç" becomes "c".
            foreach (char c in texto.Normalize(NormalizationForm.FormD))
            {
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                    sb.Append(c);
            }
            return sb.ToString().Normalize(NormalizationForm.FormC);
        }

        /// <summary>
        /// Decompresses everything in memory. Input that is not gzip throws InvalidDataException.
        /// </summary>
        public static byte[] GZipDecompress(byte[] conteudo)
        {
            using var msi = new MemoryStream(conteudo);
            using var gs = new GZipStream(msi, CompressionMode.Decompress);
            using var mso = new MemoryStream();
            gs.CopyTo(mso);
            return mso.ToArray();
        }

        /// <summary>
        /// Baixa o PDF do DANFSe no ADN e o devolve em base64 (vazio quando o ADN não o entrega).
        /// O endereço do ADN vem da configuração UrlADN1 (produção) ou UrlADN2 (produção restrita).
        /// </summary>
        public static string ObterDANFSe(string tpAmbiente, string chave, X509Certificate2 certificado)
        {
            // tpAmbiente picks the key: "1" selects UrlADN1, "2" selects UrlADN2.
            var url = ConfigurationManager.AppSettings["UrlADN" + tpAmbiente] + "/danfse/" + chave;
            try
            {
                var handler = new HttpClientHandler
                {
                    ClientCertificateOptions = ClientCertificateOption.Manual,
                    SslProtocols = System.Security.Authentication.SslProtocols.Tls12 | System.Security.Authentication.SslProtocols.Tls13
                };
                // The certificate is presented as the TLS client certificate, and the ADN relies
                // on it to authenticate the request.
                handler.ClientCertificates.Add(certificado);
                using var httpClient = new HttpClient(handler);
                var response = httpClient.GetAsync(url).Result;
                response.EnsureSuccessStatusCode();
                // A non-success status throws in EnsureSuccessStatusCode and ends in the empty
                // return below.
                return Convert.ToBase64String(response.Content.ReadAsByteArrayAsync().Result);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Erro ao obter DANFSe {0}: {1}", url, ex.Message);
                return string.Empty;
            }
        }

        /// <summary>
        /// Escala a posição e o tamanho dos itens do relatório pelas proporções da folha e aplica o tamanho da fonte aos textos.
        /// </summary>
        public static void AplicarPercentual(Report report, float largura, float altura, float tamanhoFonte)
        {
            foreach (var item in report.Items)
                AplicarPercentual(item, largura, altura, tamanhoFonte);
        }

        private static void AplicarPercentual(ReportItemBase item, float largura, float altura, float tamanhoFonte)
        {
            // A section only changes height, scaled by altura.
            if (item is DetailSection secao)
                secao.Height = new Unit(secao.Height.Value * altura, secao.Height.Type);
            if (item is ReportItem ri)
            {
                // The unit is kept and only the value is scaled. For example, with largura 2.1, X
                // = 1 cm becomes 2.1 cm.
                ri.Location = new PointU(new Unit(ri.Location.X.Value * largura, ri.Location.X.Type), new Unit(ri.Location.Y.Value * altura, ri.Location.Y.Type));
                ri.Size = new SizeU(new Unit(ri.Size.Width.Value * largura, ri.Size.Width.Type), new Unit(ri.Size.Height.Value * altura, ri.Size.Height.Type));
            }
            if (item is TextBox tb)
                tb.Style.Font.Size = new Unit(tamanhoFonte, UnitType.Point);
            foreach (var filho in item.Items)
                AplicarPercentual(filho, largura, altura, tamanhoFonte);
        }
    }
}
