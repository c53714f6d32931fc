// Parte comum dos stand-ins (stubs/Engine e stubs/Fisco): um servidor HTTP em localhost e o texto que a
// Prefeitura de São Paulo assina em cada RPS e cancelamento.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;

namespace Weltelin.Stubs
{
    public class Resposta
    {
        public int Status = 200;
        public string Tipo = "text/xml; charset=utf-8";
        public byte[] Corpo;

        public static Resposta Texto(string texto, int status = 200, string tipo = "text/xml; charset=utf-8")
            => new Resposta { Status = status, Tipo = tipo, Corpo = Encoding.UTF8.GetBytes(texto) };
    }

    public static class Servidor
    {
        /// <summary>Atende em http://localhost:porta/ cada requisição com o tratador (método, caminho, corpo).</summary>
        public static HttpListener Iniciar(int porta, Func<string, string, string, Resposta> tratador)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://localhost:" + porta + "/");
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = listener.GetContext(); } catch { break; }
                    ThreadPool.QueueUserWorkItem(_ => Atender(ctx, tratador));
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        private static void Atender(HttpListenerContext ctx, Func<string, string, string, Resposta> tratador)
        {
            Resposta resposta;
            try
            {
                string corpo;
                using (var leitor = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                    corpo = leitor.ReadToEnd();
                resposta = tratador(ctx.Request.HttpMethod, ctx.Request.Url.AbsolutePath, corpo);
            }
            catch (Exception ex)
            {
                resposta = Resposta.Texto(ex.ToString(), 500, "text/plain; charset=utf-8");
            }
            ctx.Response.StatusCode = resposta.Status;
            ctx.Response.ContentType = resposta.Tipo;
            ctx.Response.ContentLength64 = resposta.Corpo.Length;
            ctx.Response.OutputStream.Write(resposta.Corpo, 0, resposta.Corpo.Length);
            ctx.Response.Close();
        }

        /// <summary>Campos de um formulário x-www-form-urlencoded.</summary>
        public static System.Collections.Specialized.NameValueCollection LerFormulario(string corpo)
        {
            var campos = new System.Collections.Specialized.NameValueCollection();
            foreach (var par in corpo.Split('&'))
            {
                int i = par.IndexOf('=');
                if (i > 0) campos[WebUtility.UrlDecode(par.Substring(0, i))] = WebUtility.UrlDecode(par.Substring(i + 1));
            }
            return campos;
        }

        /// <summary>Texto de assinatura do RPS (layout da Prefeitura de São Paulo), lido dos campos do próprio RPS.</summary>
        public static string TextoAssinaturaRps(XmlElement rps)
        {
            string V(string nome) => rps.GetElementsByTagName(nome)[0]?.InnerText ?? string.Empty;
            string Centavos(string valor) => ((long)Math.Round(decimal.Parse(valor, System.Globalization.CultureInfo.InvariantCulture) * 100)).ToString().PadLeft(15, '0');
            return V("InscricaoPrestador").PadLeft(8, '0') + V("SerieRPS").PadRight(5) + V("NumeroRPS").PadLeft(12, '0')
                + V("DataEmissao").Replace("-", "") + V("TributacaoRPS") + V("StatusRPS") + (V("ISSRetido") == "true" ? "S" : "N")
                + Centavos(V("ValorServicos")) + Centavos(V("ValorDeducoes")) + V("CodigoServico").PadLeft(5, '0')
                + "2" + V("CNPJ").PadLeft(14, '0');
        }

        /// <summary>Texto de assinatura do pedido de cancelamento de NFS-e (Prefeitura de São Paulo).</summary>
        public static string TextoAssinaturaCancelamento(XmlElement detalhe)
            => detalhe.GetElementsByTagName("InscricaoPrestador")[0].InnerText.PadLeft(8, '0')
             + detalhe.GetElementsByTagName("NumeroNFe")[0].InnerText.PadLeft(12, '0');
    }
}
