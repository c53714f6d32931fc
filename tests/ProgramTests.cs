/*
 * Checks that the Starter's listener survives bad input: an unknown route, and an ERP client that
 * drops the connection before the answer arrives. The second test copies the test output to a temp
 * folder and rewrites the listener URL in the copied config to port 8086. It runs that copy under
 * mono as a separate process, so a crash shows up as HasExited.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace Weltelin.Erp.Nfe.Starter.Tests
{
    [Collection("Starter")]
    public class ProgramTests
    {
        [Fact]
        public async System.Threading.Tasks.Task RotaDesconhecidaResponde_ERRO()
        {
            var resposta = await Ambiente.Chamar("NaoExiste?empresa=1");
            // The error text must name the unknown route.
            Assert.StartsWith("ERRO: ", resposta);
            Assert.Contains("NaoExiste", resposta);
        }

        [Fact]
        public async Task ERPQueDesconectaAntesDaRespostaNaoEncerraOPrograma()
        {
            // O programa num processo à parte, na porta 8086: no host de testes uma exceção numa thread do pool não encerra nada
            var pasta = Path.Combine(Path.GetTempPath(), "starter-8086");
            Directory.CreateDirectory(pasta);
            foreach (var arquivo in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
                File.Copy(arquivo, Path.Combine(pasta, Path.GetFileName(arquivo)), true);
            var config = Path.Combine(pasta, "Weltelin.Erp.Nfe.Starter.exe.config");
            // Only the 8085 listener URL text is replaced; the rest of the copied config stays as
            // it was.
            File.WriteAllText(config, File.ReadAllText(config).Replace("http://localhost:8085/", "http://localhost:8086/"));
            var programa = Process.Start(new ProcessStartInfo("mono", "Weltelin.Erp.Nfe.Starter.exe") { WorkingDirectory = pasta, UseShellExecute = false });
            try
            {
                // Waits up to 100 × 200 ms until the copy answers with an ERRO text. A refused
                // connection returns the exception message, which does not start with ERRO.
                for (int i = 0; i < 100 && !(await Ambiente.Chamar("Nenhuma", "http://localhost:8086/")).StartsWith("ERRO"); i++)
                    await Task.Delay(200);

                // A emissão da NFS-e nacional espera 5 s antes de responder; o ERP desconecta antes
                using (var erp = new TcpClient("localhost", 8086))
                {
                    // The HTTP/1.1 request is written by hand so the socket can be closed without
                    // reading the reply.
                    var pedido = Encoding.ASCII.GetBytes("GET /EmitirNFSe?usuario=admin&eng_session_id=" + Ambiente.Sessao + "&empresa=1&vda_id=1 HTTP/1.1\r\nHost: localhost\r\n\r\n");
                    erp.GetStream().Write(pedido, 0, pedido.Length);
                    await Task.Delay(500);
                    // Linger enabled with a zero timeout makes the close send a reset instead of a
                    // normal shutdown.
                    erp.LingerState = new LingerOption(true, 0);
                }
                // Waits longer than the 5 s the emission takes, so the program has tried to answer
                // the dead connection.
                await Task.Delay(8000);

                Assert.False(programa.HasExited);
                Assert.Equal("ERRO: Operação 'Nenhuma' não encontrada", await Ambiente.Chamar("Nenhuma", "http://localhost:8086/"));
            }
            finally
            {
                // Kills the copy whatever the outcome, so it does not keep holding port 8086.
                if (!programa.HasExited) programa.Kill();
            }
        }
    }
}
