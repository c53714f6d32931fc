/*
 * Hosts an HttpListener, on the App.config Prefixo, inside a Windows Forms window so the ERP can
 * call local operations by path. The listener starts only after the window loads. Escutar accepts
 * requests on a background thread and hands each one to the thread pool. Atender merges the query
 * string and the form body into one parameter set, runs a new instance of the operation named by
 * the path, and returns its bytes as UTF-8 text, or an "ERRO: " text on failure.
 */
using Serilog;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace Weltelin.ERP.NFE.Starter
{
    static class Program
    {
        /// <summary>Janela principal: as operações abrem as suas janelas por ela.</summary>
        public static Form FormPrincipal { get; private set; }

        /// <summary>Endereço do Weltelin Engine (App.config).</summary>
        public static string UrlWeltelin => ConfigurationManager.AppSettings["UrlWeltelin"];

        /// <summary>Operações atendidas pelo listener, pela rota /Operacao.</summary>
        private static readonly Dictionary<string, Func<IOperacaoWeltelinRest>> Operacoes = new Dictionary<string, Func<IOperacaoWeltelinRest>>(StringComparer.OrdinalIgnoreCase)
        {
            ["EmitirNFe"] = () => new EmitirNFe(1),
            ["EmitirNFCe"] = () => new EmitirNFe(2),
            ["CancelarNFe"] = () => new CancelarNFe(),
            ["EmitirEventoNfe"] = () => new EmitirEventoNfe(),
            ["EmitirMDFe"] = () => new EmitirMDFe(),
            ["EncerrarMDFe"] = () => new EnviarEventoMDFe("EncerrarA3"),
            ["CancelarMDFe"] = () => new EnviarEventoMDFe("CancelarA3"),
            ["EmitirNFSe"] = () => new EmitirNFSe(),
            ["CancelarNFSe"] = () => new CancelarNFSe(),
            ["EmitirEtiquetaCliente"] = () => new EmitirEtiquetaCliente(),
            ["EmitirEtiquetaPedido"] = () => new EmitirEtiquetaPedido(),
            ["EmitirEtiquetaCorreios"] = () => new EmitirEtiquetaCorreios(),
            ["ImprimirEtiquetaDesenhada"] = () => new ImprimirEtiquetaDesenhada(),
        };

        [STAThread]
        public static void Main()
        {
            // With a daily rolling interval Serilog adds the date to the starter- file name, so
            // each day gets its own file under the user's Personal folder.
            var pastaLogs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Weltelin Erp", "Logs");
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Debug()
                .Enrich.With(new ExceptionEnricher())
                .WriteTo.File(Path.Combine(pastaLogs, "starter-.log"), rollingInterval: RollingInterval.Day,
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] {WorkstationName} {Message:lj} {EscapedException}{NewLine}")
                .CreateLogger();

            string prefixo = ConfigurationManager.AppSettings["Prefixo"];
            var listener = new HttpListener();
            // HttpListener rejects a prefix that is null or lacks a trailing slash, so a missing
            // or malformed Prefixo throws here and ends Main before the window shows.
            listener.Prefixes.Add(prefixo);

            FormPrincipal = new Form { Text = "Weltelin ERP NFe Starter", ClientSize = new Size(420, 80) };
            FormPrincipal.Controls.Add(new Label { Text = "Aguardando o ERP em " + prefixo, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter });
            // O listener só começa com a janela pronta, para que as operações possam usar FormPrincipal.Invoke
            FormPrincipal.Load += (s, e) =>
            {
                listener.Start();
                new Thread(() => Escutar(listener)) { IsBackground = true }.Start();
                Log.Information("Listener iniciado em {0}", prefixo);
            };

            // Exceção numa janela (ex.: etiqueta sem dados do Engine) vai para o log em vez de encerrar o programa
            Application.ThreadException += (s, e) => Log.Error(e.Exception, "Erro na janela: {0}", e.Exception.Message);
            Application.Run(FormPrincipal);
            // Application.Run returns when the window closes. Closing the listener then makes the
            // blocked GetContext in Escutar fail and IsListening turn false, which ends its loop.
            listener.Close();
            Log.CloseAndFlush();
        }

        private static void Escutar(HttpListener listener)
        {
            while (listener.IsListening)
            {
                try
                {
                    var contexto = listener.GetContext();
                    // The loop only accepts requests and the operation runs on a pool thread, so
                    // requests are served concurrently and a slow one does not block the next.
                    ThreadPool.QueueUserWorkItem(_ => Atender(contexto));
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Listener: {0}", ex.Message);
                }
            }
        }

        private static void Atender(HttpListenerContext contexto)
        {
            byte[] resposta;
            // Leading and trailing slashes are dropped, so /EmitirNFe/ gives EmitirNFe. The lookup
            // in Operacoes ignores case, so emitirnfe also matches.
            string rota = contexto.Request.Url.AbsolutePath.Trim('/');
            try
            {
                // Form fields are added after the query string with Add, so a name present in both
                // keeps both values and the indexer joins them with a comma. For example,
                // empresa=1 in the URL and empresa=2 in the body read as 1,2.
                var pars = new NameValueCollection(contexto.Request.QueryString);
                if (contexto.Request.HasEntityBody)
                {
                    // Campos do formulário (sem System.Web: no Mono, carregá-lo desfaz a leitura do App.config)
                    using (var leitor = new StreamReader(contexto.Request.InputStream, Encoding.UTF8))
                        foreach (var campo in leitor.ReadToEnd().Split('&'))
                        {
                            // Only the first equals sign splits, so a=b=c gives name a and value
                            // b=c. A field with no equals sign or an empty name is skipped, and
                            // UrlDecode turns plus signs into spaces.
                            var partes = campo.Split(new[] { '=' }, 2);
                            if (partes.Length == 2 && partes[0].Length > 0)
                                pars.Add(WebUtility.UrlDecode(partes[0]), WebUtility.UrlDecode(partes[1]));
                        }
                }

                Log.Information("Requisição {0}", rota);
                if (Operacoes.TryGetValue(rota, out var operacao))
                    resposta = operacao().Executar(UrlWeltelin, pars);
                else
                    resposta = Encoding.UTF8.GetBytes("ERRO: Operação '" + rota + "' não encontrada");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Erro na operação {0}: {1}", rota, ex.Message);
                resposta = Encoding.UTF8.GetBytes("ERRO: " + ex.Message);
            }

            try
            {
                // The wildcard CORS header lets a browser page from any origin read the reply.
                contexto.Response.AddHeader("Access-Control-Allow-Origin", "*");
                contexto.Response.ContentType = "text/plain; charset=utf-8";
                contexto.Response.ContentLength64 = resposta.Length;
                contexto.Response.OutputStream.Write(resposta, 0, resposta.Length);
                contexto.Response.Close();
            }
            catch (Exception ex)
            {
                // O ERP desconectou antes da resposta (ex.: janela de etiquetas aberta por muito tempo)
                Log.Warning(ex, "Resposta de {0} não entregue: {1}", rota, ex.Message);
                // Abort drops the connection without trying to send anything more.
                contexto.Response.Abort();
            }
        }
    }
}
