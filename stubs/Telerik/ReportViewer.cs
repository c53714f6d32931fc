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
            var papel = Relatorio.PageSettings.PaperSize;
            float largura = papel.Width.EmMilimetros, altura = papel.Height.EmMilimetros;
            e.Graphics.PageUnit = GraphicsUnit.Millimeter;
            e.Graphics.TranslateTransform((AutoScrollPosition.X + 10) / PixelsPorMm, (AutoScrollPosition.Y + 10) / PixelsPorMm);
            for (int p = 0; p < Paginas.Count; p++)
            {
                float topo = p * (altura + 5);
                e.Graphics.FillRectangle(Brushes.White, 0, topo, largura, altura);
                foreach (var t in Paginas[p])
                {
                    using (var fonte = new System.Drawing.Font("Arial", t.TamanhoFonte > 0 ? t.TamanhoFonte : 10f))
                        e.Graphics.DrawString(t.Texto, fonte, Brushes.Black, new RectangleF(t.X, topo + t.Y, t.Largura, t.Altura));
                }
            }
        }
    }
}
