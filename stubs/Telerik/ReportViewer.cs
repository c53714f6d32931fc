// Stand-in for Telerik.ReportViewer.WinForms (a renderer, not served by NuGet): a control that
// draws the pages laid out by Telerik.Reporting.Processing.ReportProcessor on RefreshReport.
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Telerik.Reporting;
using Telerik.Reporting.Processing;

namespace Telerik.ReportViewer.WinForms
{
    public enum ViewMode { Interactive, PrintPreview }

    public class Resources
    {
        public string ProcessingReportMessage { get; set; }
    }

    public class ReportViewer : UserControl
    {
        private const float PixelsPorMm = 96f / 25.4f;

        public ReportViewer()
        {
            AutoScroll = true;
            BackColor = Color.Gray;
            DoubleBuffered = true;
        }

        public object AccessibilityKeyMap { get; set; }
        public ReportSource ReportSource { get; set; }
        public Resources Resources { get; } = new Resources();
        public ViewMode ViewMode { get; set; }

        /// <summary>As páginas da última renderização.</summary>
        public List<List<TextoRenderizado>> Paginas { get; private set; } = new List<List<TextoRenderizado>>();

        private Report Relatorio => (ReportSource as InstanceReportSource)?.ReportDocument;

        public void RefreshReport()
        {
            // Only an InstanceReportSource gives pages in this stub. A UriReportSource renders
            // nothing here, whereas the Telerik viewer loads the report from its URI. The control
            // has no toolbar, printing or export, only painted text.
            Paginas = Relatorio == null ? new List<List<TextoRenderizado>>() : ReportProcessor.Renderizar(Relatorio);
            var papel = Relatorio?.PageSettings.PaperSize;
            if (papel != null)
                AutoScrollMinSize = new Size((int)(papel.Value.Width.EmMilimetros * PixelsPorMm) + 20, (int)((papel.Value.Height.EmMilimetros + 5) * PixelsPorMm * Paginas.Count) + 20);
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (Relatorio == null) return;
            // Desenha em pixels: o libgdiplus posiciona mal o texto quando a unidade da página é o milímetro
            var papel = Relatorio.PageSettings.PaperSize;
            float largura = papel.Width.EmMilimetros * PixelsPorMm, altura = papel.Height.EmMilimetros * PixelsPorMm;
            float x0 = AutoScrollPosition.X + 10, y0 = AutoScrollPosition.Y + 10;
            for (int p = 0; p < Paginas.Count; p++)
            {
                float topo = y0 + p * (altura + 5 * PixelsPorMm);
                e.Graphics.FillRectangle(Brushes.White, x0, topo, largura, altura);
                foreach (var t in Paginas[p])
                {
                    using (var fonte = new System.Drawing.Font("Arial", t.TamanhoFonte > 0 ? t.TamanhoFonte : 10f, GraphicsUnit.Point))
                        e.Graphics.DrawString(t.Texto, fonte, Brushes.Black, new RectangleF(x0 + t.X * PixelsPorMm, topo + t.Y * PixelsPorMm, t.Largura * PixelsPorMm, t.Altura * PixelsPorMm));
                }
            }
        }
    }
}
