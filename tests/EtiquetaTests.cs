/*
 * Drives the label operations through the Starter's HTTP listener and inspects the windows they
 * open on the program's UI thread. AbrirJanela starts the call and polls through EsperarJanela
 * until the form's private rpv viewer has rendered pages. It then reads the Telerik report and its
 * rendered texts, closes the window through Invoke on Program.FormPrincipal, and only then awaits
 * the HTTP answer. FecharSemDados does the same for missing records and reads the newest starter
 * log from the length it had before the call. The printing test waits for a PDF in the user's PDF
 * folder and reads it with pdftotext.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Telerik.Reporting;
using Telerik.Reporting.Drawing;
using Telerik.Reporting.Processing;
using Telerik.ReportViewer.WinForms;
using Weltelin.ERP.NFE.Starter;
using Xunit;

namespace Weltelin.Erp.Nfe.Starter.Tests
{
    [Collection("Starter")]
    public class EtiquetaTests
    {
        /// <summary>Chama a operação, espera a janela mostrar as etiquetas, lê o relatório e fecha a janela.</summary>
        private static async Task<(Report report, List<List<TextoRenderizado>> paginas, string resposta)> AbrirJanela<T>(string rota, string parametros) where T : Form
        {
            // The request is not awaited here, so the window can be inspected while the operation
            // runs; its answer is collected last.
            var chamada = Ambiente.Operacao(rota, parametros);
            // The viewer is read by reflection from a private instance field named rpv, so
            // renaming that field breaks these tests; its Paginas is read as pages of
            // TextoRenderizado entries.
            ReportViewer Rpv(T form) => (ReportViewer)typeof(T).GetField("rpv", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
            // The window counts as ready once at least one page has been rendered.
            var janela = await EsperarJanela<T>(chamada, j => Rpv(j).Paginas.Count > 0);
            var rpv = Rpv(janela);
            // The report source is cast to InstanceReportSource; any other source type throws
            // InvalidCastException here.
            var report = ((InstanceReportSource)rpv.ReportSource).ReportDocument;
            var paginas = rpv.Paginas;
            // Forms are closed on the UI thread, so Close is marshalled through Invoke on the main
            // form.
            Program.FormPrincipal.Invoke(new Action(janela.Close));
            return (report, paginas, await chamada);
        }

        /// <summary>Espera (até 30 s, ou até a chamada terminar) a janela aberta pela operação ficar pronta.</summary>
        private static async Task<T> EsperarJanela<T>(Task chamada, Func<T, bool> pronta) where T : Form
        {
            T janela = null;
            // Polls every 200 ms for at most 150 rounds, about 30 s. It stops early when the call
            // completes or when the found form passes pronta.
            for (int i = 0; i < 150 && !chamada.IsCompleted && (janela == null || !pronta(janela)); i++)
            {
                await Task.Delay(200);
                // Application.OpenForms is read on the UI thread through Invoke; hidden forms are
                // ignored and the first visible one of type T is taken.
                Program.FormPrincipal.Invoke(new Action(() => janela = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible)));
            }
            return janela;
        }

        /// <summary>
        /// Flattens every page into one sequence of rendered texts, in page order.
        /// </summary>
        private static IEnumerable<string> Textos(List<List<TextoRenderizado>> paginas) => paginas.SelectMany(p => p).Select(t => t.Texto);

        [Fact]
        public async Task EmitirEtiquetaCliente_MostraAsEtiquetasComAFolhaDoERP()
        {
            // The expected layout comes from the ERP sheet for empresa 1: two columns, a 10 mm top
            // margin, 5 mm column spacing, 210 × 297 mm paper, and every text at 8 pt.
            var (report, paginas, resposta) = await AbrirJanela<EtiquetaCliente>("EmitirEtiquetaCliente", "empresa=1&cle_id=1");

            Assert.Equal("OK", resposta);
            Assert.Equal(2, report.PageSettings.ColumnCount);
            Assert.Equal(new Unit(10, UnitType.Mm), report.PageSettings.Margins.Top);
            Assert.Equal(new Unit(5, UnitType.Mm), report.PageSettings.ColumnSpacing);
            Assert.Equal(new SizeU(new Unit(210, UnitType.Mm), new Unit(297, UnitType.Mm)), report.PageSettings.PaperSize);
            Assert.All(paginas.SelectMany(p => p), t => Assert.Equal(8f, t.TamanhoFonte));
            Assert.Contains("MERCADO BOA VISTA LTDA", Textos(paginas));
            Assert.Contains("13010-000", Textos(paginas));
        }

        /// <summary>Abre a janela sem dados no Engine, fecha e confere que o motivo do Engine foi para o log.</summary>
        private static async Task FecharSemDados<T>(string rota, string parametros, string motivo) where T : Form
        {
            // Max takes the greatest matching path name among the starter logs.
            var log = Directory.GetFiles(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Weltelin Erp", "Logs"), "starter-*.log").Max();
            // The log's current length marks where this call's entries begin, so earlier errors in
            // the same log cannot satisfy the assert.
            long inicio = new FileInfo(log).Length;
            var chamada = Ambiente.Operacao(rota, "empresa=1&" + parametros);
            // Any visible window counts as ready, because only its opening matters here.
            var janela = await EsperarJanela<T>(chamada, j => true);
            Program.FormPrincipal.Invoke(new Action(janela.Close));
            // The operation still answers OK: the missing record is reported in the log, not in
            // the HTTP answer.
            Assert.Equal("OK", await chamada);
            // FileShare.ReadWrite lets the test read the log while the running program keeps it
            // open for writing.
            using var leitor = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            leitor.BaseStream.Position = inicio;
            Assert.Contains("Erro na janela: " + motivo, leitor.ReadToEnd());
        }

        [Fact]
        public async Task Etiquetas_SemDadosNoEngineRegistramOMotivoENaoEncerramOPrograma()
        {
            // Id 99 exists for none of the three labels, and each message names the missing
            // entity.
            await FecharSemDados<EtiquetaCliente>("EmitirEtiquetaCliente", "cle_id=99", "Cliente 99 não encontrado(a)");
            await FecharSemDados<EtiquetaPedido>("EmitirEtiquetaPedido", "vda_id=99", "Venda 99 não encontrado(a)");
            await FecharSemDados<EtiquetaCorreios>("EmitirEtiquetaCorreios", "vda_id=99", "Venda 99 não encontrado(a)");

            // The listener must still answer after the failures, which shows they did not end the
            // program.
            Assert.Equal("ERRO: Operação 'Nenhuma' não encontrada", await Ambiente.Chamar("Nenhuma"));
        }

        [Fact]
        public async Task EmitirEtiquetaPedido_EscalaOsItensParaAFolhaDoERP()
        {
            var (report, paginas, resposta) = await AbrirJanela<EtiquetaPedido>("EmitirEtiquetaPedido", "empresa=1&vda_id=2");

            Assert.Equal("OK", resposta);
            Assert.Equal("EtiquetaPedido", report.Name);
            var secao = report.Items.OfType<DetailSection>().Single();
            // Sizes are scaled by the ERP sheet over the report paper: a height of 4 becomes 4 ×
            // 27.94 / 29.7 ≈ 3.763 and a width of 9.4 becomes 9.4 × 21.59 / 21 ≈ 9.664. Both are
            // compared to three decimals.
            Assert.Equal(4 * 27.94f / 29.7f, secao.Height.Value, 3);
            var nome = secao.Items.OfType<Telerik.Reporting.TextBox>().Single(t => t.Name == "txtNome");
            Assert.Equal(9.4f * 21.59f / 21f, nome.Size.Width.Value, 3);
            // The rendered texts must be exactly these five, in this order; an extra or reordered
            // field fails.
            Assert.Equal(new[] { "2", "PADARIA SAO JORGE ME", "AV. BRASIL, 455", "SANTOS", "11010-100" }, Textos(paginas));
        }

        [Fact]
        public async Task EmitirEtiquetaPedido_Empresa10UsaOSeuRelatorio()
        {
            // With empresa 10 the report named EtiquetaPedido10 is used instead of EtiquetaPedido.
            var (report, paginas, resposta) = await AbrirJanela<EtiquetaPedido>("EmitirEtiquetaPedido", "empresa=10&vda_id=1");

            Assert.Equal("OK", resposta);
            Assert.Equal("EtiquetaPedido10", report.Name);
            // A empresa 10 não tem folha no ERP: fica a do relatório
            Assert.Equal(new SizeU(new Unit(21, UnitType.Cm), new Unit(29.7, UnitType.Cm)), report.PageSettings.PaperSize);
            Assert.Contains("PEDIDO", Textos(paginas));
            Assert.Contains("MERCADO BOA VISTA LTDA", Textos(paginas));
        }

        [Fact]
        public async Task EmitirEtiquetaCorreios_UsaAAlturaDaEtiquetaDoERP()
        {
            var (report, paginas, resposta) = await AbrirJanela<EtiquetaCorreios>("EmitirEtiquetaCorreios", "empresa=1&vda_id=1");

            Assert.Equal("OK", resposta);
            var secao = report.Items.OfType<DetailSection>().Single();
            // The section takes the ERP label height of 7 cm as is, without scaling.
            Assert.Equal(new Unit(7, UnitType.Cm), secao.Height);
            // Relatório em mm, folha do ERP em cm
            var nome = secao.Items.OfType<Telerik.Reporting.TextBox>().Single(t => t.Name == "txtNome");
            // The width is still scaled by 21.59 / 21, so 94 in the report's mm gives ≈ 96.641.
            Assert.Equal(94 * 21.59f / 21f, nome.Size.Width.Value, 3);
            Assert.Contains("QB123456789BR", Textos(paginas));
            Assert.Contains("MERCADO BOA VISTA LTDA", Textos(paginas));
        }

        [Fact]
        public async Task ImprimirEtiquetaDesenhada_ImprimeUmaPaginaPorLinha()
        {
            // Only PDFs written since one second before the call are taken as this call's output.
            var pasta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "PDF");
            var antes = DateTime.Now.AddSeconds(-1);

            Assert.Equal("OK", await Ambiente.Operacao("ImprimirEtiquetaDesenhada", "empresa=1&fonte=ErpEtiqueta;Desenhada&chave_campo=vda_id&chave_id=1&impressora=PDF"));

            string pdf = null;
            // Polls up to 150 times, every 200 ms, for a new PDF that is not empty.
            for (int i = 0; i < 150 && pdf == null; i++)
            {
                await Task.Delay(200);
                pdf = Directory.Exists(pasta) ? Directory.GetFiles(pasta, "*.pdf").FirstOrDefault(f => File.GetLastWriteTime(f) >= antes && new FileInfo(f).Length > 0) : null;
            }
            Assert.NotNull(pdf);
            // Gives the writer time to finish the file after its length first turns non-zero.
            await Task.Delay(500);
            // With "-" as the output argument, pdftotext writes the text to standard output and
            // separates pages with form-feed characters.
            var texto = Process.Start(new ProcessStartInfo("pdftotext", "\"" + pdf + "\" -") { RedirectStandardOutput = true, UseShellExecute = false }).StandardOutput.ReadToEnd();
            // Blank pages are dropped; two pages means one page for each row that
            // ErpEtiqueta;Desenhada returns for vda_id 1.
            var paginasPdf = texto.Split('\f').Where(p => p.Trim().Length > 0).ToArray();
            Assert.Equal(2, paginasPdf.Length);
            // O System.Drawing do Mono (libgdiplus) quebra as linhas do texto desenhado em milímetros numa página de
            // impressora como se fossem mais largas: de cada campo sai a primeira palavra
            Assert.All(paginasPdf, p => Assert.StartsWith("MERCADO", p.Trim()));

            // An unknown printer name fails the operation with the ERRO prefix.
            Assert.StartsWith("ERRO: ", await Ambiente.Operacao("ImprimirEtiquetaDesenhada", "empresa=1&fonte=ErpEtiqueta;Desenhada&chave_campo=vda_id&chave_id=1&impressora=NaoExiste"));
            // Here a missing venda is reported in the HTTP answer, while the label windows report
            // it only in the log.
            Assert.Equal("ERRO: Venda 99 não encontrado(a)", await Ambiente.Operacao("ImprimirEtiquetaDesenhada", "empresa=1&fonte=ErpEtiqueta;Desenhada&chave_campo=vda_id&chave_id=99&impressora=PDF"));
        }
    }
}
