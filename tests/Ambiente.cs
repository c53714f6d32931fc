using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Weltelin.ERP.NFE.Starter;
using Xunit;

namespace Weltelin.Erp.Nfe.Starter.Tests
{
    /// <summary>Inicia os stand-ins do Engine e do fisco e o programa como o Main o inicia, uma vez para todos os testes.</summary>
    public class Ambiente
    {
        public const string Listener = "http://localhost:8085/";
        public const string UrlEngine = "http://localhost:8090/EngServicoXml";

        /// <summary>Sessão aberta no Engine para as chamadas das operações.</summary>
        public static string Sessao { get; private set; }

        public Ambiente()
        {
            Weltelin.Stubs.Engine.Engine.Iniciar(8090, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dados.xml"));
            Weltelin.Stubs.Fisco.Fisco.Iniciar(8091);
            // Opened once and shared by every test through Sessao. Operacao sends it as
            // eng_session_id.
            Sessao = EngServicoFactory.Create().AbrirSessao(UrlEngine, "admin", "weltelin").SessionID;
            // WinForms needs an STA thread. It is a background thread so the running program does
            // not keep the test process alive.
            var ui = new Thread(() => Program.Main()) { IsBackground = true };
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            // Polls up to 100 × 200 ms, that is 20 s. A refused connection returns the exception
            // text. Once the listener is up, an empty route is answered with an "ERRO" text, and
            // that is the ready signal.
            for (int i = 0; i < 100 && !Chamar("").Result.StartsWith("ERRO"); i++)
                Thread.Sleep(200);
        }

        /// <summary>GET no listener (o do programa iniciado aqui, ou o dado); erro de HTTP volta como texto.</summary>
        public static async Task<string> Chamar(string rotaEConsulta, string listener = Listener)
        {
            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
                return await http.GetStringAsync(listener + rotaEConsulta);
            }
            catch (HttpRequestException ex)
            {
                // A non-success status or a refused connection comes back as the exception
                // message, so callers compare strings instead of catching.
                return ex.Message;
            }
        }

        /// <summary>Chama a operação como a página do ERP: usuário e sessão mais os parâmetros dados.</summary>
        public static Task<string> Operacao(string rota, string parametros)
            => Chamar(rota + "?usuario=admin&eng_session_id=" + Sessao + "&" + parametros);

        /// <summary>A nota da venda no modelo dado (55, 65, NFSe).</summary>
        public static DataRow Nota(int vda_id, string modelo)
            => Weltelin.Stubs.Engine.Engine.Dados.Tables["notas"].Rows.Cast<DataRow>().Single(r => r["vda_id"].ToString() == vda_id.ToString() && r["modelo"].ToString() == modelo);

        /// <summary>O registro do ERP como está agora no Engine.</summary>
        public static DataRow Registro(string tabela, string campo, object valor)
            => Weltelin.Stubs.Engine.Engine.Dados.Tables[tabela].Rows.Cast<DataRow>().Single(r => r[campo].ToString() == valor.ToString());
    }

    /// <summary>
    /// The name must match [Collection("Starter")] on the test classes for them to share one
    /// Ambiente.
    /// </summary>
    [CollectionDefinition("Starter")]
    public class ColecaoStarter : ICollectionFixture<Ambiente> { }
}
