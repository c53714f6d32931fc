using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Weltelin.ERP.NFE.Starter;
using Xunit;

namespace Weltelin.Erp.Nfe.Starter.Tests
{
    /// <summary>Inicia o programa como o Main o inicia, uma vez para todos os testes.</summary>
    public class Ambiente
    {
        public const string Listener = "http://localhost:8085/";

        public Ambiente()
        {
            var ui = new Thread(() => Program.Main()) { IsBackground = true };
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            for (int i = 0; i < 100 && !Chamar("").Result.StartsWith("ERRO"); i++)
                Thread.Sleep(200);
        }

        public static async Task<string> Chamar(string rotaEConsulta)
        {
            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
                return await http.GetStringAsync(Listener + rotaEConsulta);
            }
            catch (HttpRequestException ex)
            {
                return ex.Message;
            }
        }
    }

    [CollectionDefinition("Starter")]
    public class ColecaoStarter : ICollectionFixture<Ambiente> { }
}
