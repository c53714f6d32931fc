/*
 * Shows a Correios label report in a maximized viewer window. The caller sets Venda, Romaneio,
 * Empresa, UrlWeltelin and EngSessionId before the form loads. The Load handler sends them to the
 * remote service and loads the embedded template through ObterReport. When the reply describes a
 * label sheet, it fits the page to that sheet, then hands the report to the viewer. ObterReport is
 * static and EtiquetaPedido uses it too.
 */
using Telerik.Reporting;
using Telerik.Reporting.Drawing;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Weltelin.ERP.NFE.Starter
{
    public class EtiquetaCorreios : Form
    {
        private Telerik.ReportViewer.WinForms.ReportViewer rpv;
        private System.ComponentModel.IContainer components = null;

        public EtiquetaCorreios()
        {
            InitializeComponent();
        }

        public int Venda { get; set; }
        public int Romaneio { get; set; }
        public int Empresa { get; set; }
        public string UrlWeltelin { get; set; }
        public string EngSessionId { get; set; }

        private void EtiquetaCorreios_Load(object sender, EventArgs e)
        {
            TopMost = false;

            IEngServicoCliente engine = EngServicoFactory.Create();

            System.Collections.Specialized.NameValueCollection parametros = new System.Collections.Specialized.NameValueCollection();
            // Each id is sent only when greater than zero, so a zero leaves it out and the request
            // can carry either id, both or neither.
            if (Venda > 0)
            {
                parametros["vda_id"] = Venda.ToString();
            }
            if (Romaneio > 0)
            {
                parametros["rom_id"] = Romaneio.ToString();
            }

            // An unsuccessful reply stops the load by throwing ArgumentException with the
            // service's message.
            var retorno = engine.Execute(UrlWeltelin, @"ErpRomaneio;EtiquetaCorreios",
                Empresa, EngSessionId, parametros);
            if (!retorno.Sucesso)
            {
                throw new ArgumentException(retorno.MensagemRetorno);
            }

            // The second table of the returned data set must have at least one row, which holds
            // the sheet settings; the whole data set becomes the report's data.
            var etq_parametros = retorno.DataSetAssociado.Tables[1].Rows[0];

            Telerik.Reporting.ObjectDataSource dataSource = new Telerik.Reporting.ObjectDataSource();
            dataSource.DataSource = retorno.DataSetAssociado;

            Telerik.Reporting.Report report = ObterReport("Weltelin.ERP.NFE40.EtiquetaCorreios.trdx");
            report.DataSource = dataSource;

            //Ajustes de Tamanho folha de etiquetas.
            if (etq_parametros["etq_folha_largura"] != DBNull.Value)
            {
                // Fitting runs only when the sheet width is filled in; otherwise the template's
                // own page settings are kept.
                Single larguraFolha = Convert.ToSingle(etq_parametros["etq_folha_largura"]);
                Single alturaFolha = Convert.ToSingle(etq_parametros["etq_folha_altura"]);
                Single fonTamanho = Convert.ToSingle(etq_parametros["etq_fonte_tamanho"]);

                // Width and height become ratios of the configured sheet size in cm to the
                // template's paper size. A 21 cm sheet on a 10 cm template gives 2.1, and a 100 mm
                // template is first divided by 10, giving the same 2.1.
                if (report.PageSettings.PaperSize.Width.Type == UnitType.Cm)
                {
                    larguraFolha = larguraFolha / report.PageSettings.PaperSize.Width.Value;
                    alturaFolha = alturaFolha / report.PageSettings.PaperSize.Height.Value;
                }
                if (report.PageSettings.PaperSize.Width.Type == UnitType.Mm)
                {
                    larguraFolha = larguraFolha / (report.PageSettings.PaperSize.Width.Value / 10);
                    alturaFolha = alturaFolha / (report.PageSettings.PaperSize.Height.Value / 10);
                }

                report.PageSettings.ColumnCount = Convert.ToInt32(etq_parametros["etq_colunas_numero"]);
                // With a single column both ratios are reset to 1 before being passed to
                // AplicarPercentual.
                if (report.PageSettings.ColumnCount == 1)
                {
                    larguraFolha = 1;
                    alturaFolha = 1;
                }

                report.PageSettings.ColumnSpacing = new Unit(Convert.ToSingle(etq_parametros["etq_colunas_espacamento"]), UnitType.Cm);
                report.PageSettings.Margins.Top = new Unit(Convert.ToSingle(etq_parametros["etq_margem_superior"]), UnitType.Cm);
                report.PageSettings.Margins.Left = new Unit(Convert.ToSingle(etq_parametros["etq_margem_esquerda"]), UnitType.Cm);
                report.PageSettings.Margins.Bottom = new Unit(0, UnitType.Cm);
                report.PageSettings.Margins.Right = new Unit(0, UnitType.Cm);

                // The ratios above were read from the template's paper size, so they must be
                // computed before the next lines replace it with the configured sheet size.
                report.PageSettings.PaperKind = System.Drawing.Printing.PaperKind.Custom;
                report.PageSettings.PaperSize = new SizeU(new Unit(Convert.ToSingle(etq_parametros["etq_folha_largura"]), UnitType.Cm),
                 new Unit(Convert.ToSingle(etq_parametros["etq_folha_altura"]), UnitType.Cm));

                Utils.AplicarPercentual(report, larguraFolha, alturaFolha, fonTamanho);

                // Runs after AplicarPercentual, so each DetailSection ends with the configured
                // label height in cm.
                foreach (var item in report.Items)
                {
                    if (item is DetailSection section)
                    {
                        section.Height = new Unit(Convert.ToSingle(etq_parametros["etq_altura"]), UnitType.Cm);
                    }
                }
            }

            // An InstanceReportSource replaces the designer's URI source, so the viewer renders
            // the report built here.
            var source = new InstanceReportSource();
            source.ReportDocument = report;

            rpv.ReportSource = source;
            rpv.RefreshReport();
        }

        /// <summary>
        /// Reads a template embedded in this assembly under the given resource name and
        /// deserializes its XML into a Report, ignoring whitespace. A name matching no resource
        /// gives a null stream, on which XmlReader.Create throws.
        /// </summary>
        public static Telerik.Reporting.Report ObterReport(String NomeResource)
        {
            Telerik.Reporting.Report report = null;
            System.Xml.XmlReaderSettings settings = new System.Xml.XmlReaderSettings();
            settings.IgnoreWhitespace = true;

            using (System.IO.Stream stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(NomeResource))
            {
                using (System.Xml.XmlReader xmlReader = System.Xml.XmlReader.Create(stream, settings))
                {
                    Telerik.Reporting.XmlSerialization.ReportXmlSerializer xmlSerializer = new Telerik.Reporting.XmlSerialization.ReportXmlSerializer();
                    report = (Telerik.Reporting.Report)xmlSerializer.Deserialize(xmlReader);
                }
            }
            return report;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Designer setup: the viewer fills the form in print-preview mode, and attaching
        /// EtiquetaCorreios_Load here is what makes it run.
        /// </summary>
        private void InitializeComponent()
        {
            Telerik.Reporting.UriReportSource uriReportSource1 = new Telerik.Reporting.UriReportSource();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(EtiquetaCorreios));
            rpv = new Telerik.ReportViewer.WinForms.ReportViewer();
            SuspendLayout();
            // 
            // rpv
            // 
            rpv.AccessibilityKeyMap = null;
            rpv.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            rpv.Location = new System.Drawing.Point(0, 0);
            rpv.Name = "rpv";
            uriReportSource1.Uri = "Weltelin.ERP.NFE40.EtiquetaCorreios.trdx";
            rpv.ReportSource = uriReportSource1;
            rpv.Size = new System.Drawing.Size(661, 313);
            rpv.TabIndex = 0;
            rpv.ViewMode = Telerik.ReportViewer.WinForms.ViewMode.PrintPreview;
            // 
            // EtiquetaCorreios
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(661, 313);
            Controls.Add(rpv);
            Icon = (System.Drawing.Icon)resources.GetObject("$this.Icon");
            Name = "EtiquetaCorreios";
            Text = "Impressão de Etiquetas - Correios";
            WindowState = FormWindowState.Maximized;
            Load += new EventHandler(EtiquetaCorreios_Load);
            ResumeLayout(false);
        }

        #endregion
    }
}
