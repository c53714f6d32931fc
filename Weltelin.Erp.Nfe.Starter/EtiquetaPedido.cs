/*
 * Shows an order label report in a maximized viewer window. On load it sends Venda to the remote
 * service and loads an embedded template through EtiquetaCorreios.ObterReport. It fits the
 * template's page to the label sheet in the reply. For Empresa 10 it swaps in a separate template
 * before binding the data and refreshing the viewer.
 */
using Telerik.Reporting;
using Telerik.Reporting.Drawing;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Weltelin.ERP.NFE.Starter
{
    public class EtiquetaPedido : Form
    {
        private Telerik.ReportViewer.WinForms.ReportViewer rpv;
        private System.ComponentModel.IContainer components = null;

        public EtiquetaPedido()
        {
            InitializeComponent();
        }

        public int Venda { get; set; }
        public int Empresa { get; set; }
        public string UrlWeltelin { get; set; }
        public string EngSessionId { get; set; }

        private void EtiquetaPedido_Load(object sender, EventArgs e)
        {
            TopMost = false;

            IEngServicoCliente engine = EngServicoFactory.Create();

            System.Collections.Specialized.NameValueCollection parametros = new System.Collections.Specialized.NameValueCollection();
            // vda_id is always sent, even when Venda is zero.
            parametros["vda_id"] = Venda.ToString();

            // The service URL is taken from Program.UrlWeltelin. A failed reply throws
            // ArgumentException carrying the service message.
            var retorno = engine.Execute(Program.UrlWeltelin, @"ErpPedido;Etiqueta",
                Empresa, EngSessionId, parametros);
            if (!retorno.Sucesso)
            {
                throw new ArgumentException(retorno.MensagemRetorno);
            }

            // Sheet settings come from the first row of the second returned table, which must
            // exist.
            var etq_parametros = retorno.DataSetAssociado.Tables[1].Rows[0];

            Telerik.Reporting.ObjectDataSource dataSource = new Telerik.Reporting.ObjectDataSource();
            dataSource.DataSource = retorno.DataSetAssociado;
            
            Telerik.Reporting.Report report = EtiquetaCorreios.ObterReport("Weltelin.ERP.NFE.Starter.EtiquetaPedido.trdx");

            //Ajustes de Tamanho folha de etiquetas.
            if (etq_parametros["etq_folha_largura"] != DBNull.Value)
            {
                // Fitting runs only when the sheet width is filled in. Width and height become
                // ratios of the configured sheet size to the template's paper size, with a mm
                // template divided by 10 first. For example, a 15 cm sheet on a 150 mm template
                // gives 15 / 15 = 1. A single column does not reset the ratios here.
                Single larguraFolha = Convert.ToSingle(etq_parametros["etq_folha_largura"]);
                Single alturaFolha = Convert.ToSingle(etq_parametros["etq_folha_altura"]);
                Single fonTamanho = Convert.ToSingle(etq_parametros["etq_fonte_tamanho"]);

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
                report.PageSettings.ColumnSpacing = new Unit(Convert.ToSingle(etq_parametros["etq_colunas_espacamento"]), UnitType.Cm);
                report.PageSettings.Margins.Top = new Unit(Convert.ToSingle(etq_parametros["etq_margem_superior"]), UnitType.Cm);
                report.PageSettings.Margins.Left = new Unit(Convert.ToSingle(etq_parametros["etq_margem_esquerda"]), UnitType.Cm);
                report.PageSettings.Margins.Bottom = new Unit(0, UnitType.Cm);
                report.PageSettings.Margins.Right = new Unit(0, UnitType.Cm);
                // The paper size is replaced only after the ratios have been read from it.
                report.PageSettings.PaperKind = System.Drawing.Printing.PaperKind.Custom;
                report.PageSettings.PaperSize = new SizeU(new Unit(Convert.ToSingle(etq_parametros["etq_folha_largura"]), UnitType.Cm),
                 new Unit(Convert.ToSingle(etq_parametros["etq_folha_altura"]), UnitType.Cm));

                Utils.AplicarPercentual(report, larguraFolha, alturaFolha, fonTamanho);
            }
            // For Empresa 10 the report fitted above is discarded and a different template is
            // loaded. It receives the same sheet, column and margin settings but does not go
            // through AplicarPercentual.
            if (Empresa == 10)
            {
                report = EtiquetaCorreios.ObterReport("Weltelin.ERP.NFE.Starter.EtiquetaPedido10.trdx");
                if (etq_parametros["etq_folha_largura"] != DBNull.Value)
                {
                    report.PageSettings.ColumnCount = Convert.ToInt32(etq_parametros["etq_colunas_numero"]);
                    report.PageSettings.ColumnSpacing = new Unit(Convert.ToSingle(etq_parametros["etq_colunas_espacamento"]), UnitType.Cm);
                    report.PageSettings.Margins.Top = new Unit(Convert.ToSingle(etq_parametros["etq_margem_superior"]), UnitType.Cm);
                    report.PageSettings.Margins.Left = new Unit(Convert.ToSingle(etq_parametros["etq_margem_esquerda"]), UnitType.Cm);
                    report.PageSettings.Margins.Bottom = new Unit(0, UnitType.Cm);
                    report.PageSettings.Margins.Right = new Unit(0, UnitType.Cm);
                    report.PageSettings.PaperKind = System.Drawing.Printing.PaperKind.Custom;
                    report.PageSettings.PaperSize = new SizeU(new Unit(Convert.ToSingle(etq_parametros["etq_folha_largura"]), UnitType.Cm),
                     new Unit(Convert.ToSingle(etq_parametros["etq_folha_altura"]), UnitType.Cm));
                }
            }
            // The data source is bound after the possible template swap, so it lands on whichever
            // report is finally shown.
            report.DataSource = dataSource;

            var source = new InstanceReportSource();
            source.ReportDocument = report;

            rpv.ReportSource = source;
            rpv.RefreshReport();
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
        /// Designer setup: sets the viewer's processing message and attaches EtiquetaPedido_Load,
        /// which runs when the form loads.
        /// </summary>
        private void InitializeComponent()
        {
            Telerik.Reporting.UriReportSource uriReportSource1 = new Telerik.Reporting.UriReportSource();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(EtiquetaPedido));
            rpv = new Telerik.ReportViewer.WinForms.ReportViewer();
            SuspendLayout();
            // 
            // rpv
            // 
            rpv.AccessibilityKeyMap = null;
            rpv.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            rpv.Location = new System.Drawing.Point(0, 0);
            rpv.Margin = new Padding(5, 5, 5, 5);
            rpv.Name = "rpv";
            uriReportSource1.Uri = "Weltelin.ERP.NFE40.EtiquetaCorreios.trdx";
            rpv.ReportSource = uriReportSource1;
            rpv.Resources.ProcessingReportMessage = "Gerando Etiquetas...";
            rpv.Size = new System.Drawing.Size(881, 385);
            rpv.TabIndex = 0;
            // 
            // EtiquetaPedido
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(881, 385);
            Controls.Add(rpv);
            Icon = (System.Drawing.Icon)resources.GetObject("$this.Icon");
            Margin = new Padding(4, 4, 4, 4);
            Name = "EtiquetaPedido";
            Text = "Impressão de Etiquetas - Pedido";
            WindowState = FormWindowState.Maximized;
            Load += new EventHandler(EtiquetaPedido_Load);
            ResumeLayout(false);
        }

        #endregion
    }
}
