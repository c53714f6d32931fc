/*
 * Form that previews customer address labels in a Telerik report viewer. The caller sets the
 * address, company, URL and session before ShowDialog. On Load the form fetches label data and the
 * sheet layout from ErpCliente;Etiqueta, loads the EtiquetaCliente.trdx report, resizes its page
 * to the configured sheet, scales its contents and shows it.
 */
using Weltelin.ERP.NFE.Starter;
using System;
using System.Windows.Forms;
using Telerik.Reporting;
using Telerik.Reporting.Drawing;
using Telerik.Reporting.Processing;

namespace Weltelin.ERP.NFE.Starter
{
    public partial class EtiquetaCliente : Form
    {
        public EtiquetaCliente()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Customer address id, sent to the service as cle_id.
        /// </summary>
        public int Endereco { get; set; }
        public int Empresa { get; set; }
        public string UrlWeltelin { get; set; }
        public string EngSessionId { get; set; }
        private void EtiquetaCliente_Load(object sender, EventArgs e)
        {
            // The caller sets TopMost so the dialog opens in front; it is cleared here so the form
            // no longer stays above other windows.
            TopMost = false;
            IEngServicoCliente executor = EngServicoFactory.Create();
            System.Collections.Specialized.NameValueCollection nvc = new System.Collections.Specialized.NameValueCollection();
            nvc["cle_id"] = Endereco.ToString();

            EngServicoRetorno retorno = executor.Execute(UrlWeltelin, "ErpCliente;Etiqueta", Empresa, EngSessionId, nvc);
            if (!retorno.Sucesso)
            {
                // Thrown from the Load handler with the service message.
                throw new ArgumentException(retorno.MensagemRetorno);
            }

            //Instancia o relatório e define as variáveis.
            System.Data.DataRow dr = retorno.DataSetAssociado.Tables[1].Rows[0];

            //Configura o datasource
            ObjectDataSource objDataSource = new ObjectDataSource();
            // The whole DataSet becomes the report data, while the first row of its table 1
            // supplies the sheet settings in millimetres.
            objDataSource.DataSource = retorno.DataSetAssociado;

            //Ajusta o escalonamento das fontes
            Telerik.Reporting.Report report = EtiquetaCorreios.ObterReport("Weltelin.ERP.NFE.Starter.EtiquetaCliente.trdx");
            float larguraFolha = Convert.ToSingle(dr["etq_folha_largura"]);
            float alturaFolha = Convert.ToSingle(dr["etq_folha_altura"]);
            float tamanhoFonte = Convert.ToSingle(dr["etq_fonte_tamanho"]);

            // Ratios between the configured sheet and the report's designed paper size are
            // computed before PaperSize is replaced below. A 100 mm sheet on a 200 mm design gives
            // 0.5, and centimetre designs are multiplied by 10 first.
            if (report.PageSettings.PaperSize.Width.Type == Telerik.Reporting.Drawing.UnitType.Mm)
            {
                larguraFolha = larguraFolha / report.PageSettings.PaperSize.Width.Value;
                alturaFolha = alturaFolha / (report.PageSettings.PaperSize.Height.Value);
            }
            if (report.PageSettings.PaperSize.Width.Type == Telerik.Reporting.Drawing.UnitType.Cm)
            {
                larguraFolha = larguraFolha / (report.PageSettings.PaperSize.Width.Value * 10);
                alturaFolha = alturaFolha / (report.PageSettings.PaperSize.Height.Value * 10);
            }

            //Acerto dos parametros de página.
            report.PageSettings.ColumnCount = Convert.ToInt32(dr["etq_colunas_numero"]);
            report.PageSettings.ColumnSpacing = new Unit(Convert.ToSingle(dr["etq_colunas_espacamento"]), Telerik.Reporting.Drawing.UnitType.Mm);
            report.PageSettings.Margins.Top = new Unit(Convert.ToSingle(dr["etq_margem_superior"]), Telerik.Reporting.Drawing.UnitType.Mm);
            report.PageSettings.Margins.Left = new Unit(Convert.ToSingle(dr["etq_margem_esquerda"]), Telerik.Reporting.Drawing.UnitType.Mm);
            report.PageSettings.Margins.Bottom = new Unit(0, Telerik.Reporting.Drawing.UnitType.Mm);
            report.PageSettings.Margins.Right = new Unit(0, Telerik.Reporting.Drawing.UnitType.Mm);

            // The page becomes a custom size equal to the configured sheet, with zero bottom and
            // right margins.
            report.PageSettings.PaperKind = System.Drawing.Printing.PaperKind.Custom;
            report.PageSettings.PaperSize = new SizeU(new Unit(Convert.ToSingle(dr["etq_folha_largura"]), Telerik.Reporting.Drawing.UnitType.Mm),
                new Unit(Convert.ToSingle(dr["etq_folha_altura"]), Telerik.Reporting.Drawing.UnitType.Mm));

            // Utils.AplicarPercentual receives the two ratios and the configured font size.
            Utils.AplicarPercentual(report, larguraFolha, alturaFolha, tamanhoFonte);

            //Produz o relatorio.
            report.DataSource = objDataSource;
            // A report instance replaces the URI source set in the designer, and RefreshReport
            // renders it.
            InstanceReportSource irptSource = new InstanceReportSource();
            irptSource.ReportDocument = report;
            rpv.ReportSource = irptSource;
            rpv.RefreshReport();
        }
    }
}
