using System;
using System.Windows.Forms;
using Telerik.Reporting.Processing;
using Weltelin.ERP.NFE.Starter;
using Telerik.Reporting;
using Telerik.Reporting.Drawing;

namespace Weltelin.ERP.NFE.Starter
{
    public partial class EtiquetaCliente
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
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
        /// Required method for Designer support
        /// </summary>
        private void InitializeComponent()
        {
            Telerik.Reporting.UriReportSource reportSource = new Telerik.Reporting.UriReportSource();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(EtiquetaCliente));
            this.rpv = new Telerik.ReportViewer.WinForms.ReportViewer();
            this.SuspendLayout();
            // 
            // rpv
            // 
            this.rpv.AccessibilityKeyMap = null;
            this.rpv.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.rpv.Location = new System.Drawing.Point(0, 0);
            this.rpv.Name = "rpv";
            reportSource.Uri = "Weltelin.ERP.NFE40.EtiquetaCorreios.trdx";
            this.rpv.ReportSource = reportSource;
            this.rpv.Resources.ProcessingReportMessage = "Gerando Etiquetas...";
            this.rpv.Size = new System.Drawing.Size(661, 313);
            this.rpv.TabIndex = 0;
            this.rpv.ViewMode = Telerik.ReportViewer.WinForms.ViewMode.PrintPreview;
            // 
            // EtiquetaCliente
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(661, 313);
            this.Controls.Add(this.rpv);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "EtiquetaCliente";
            this.Text = "Impressão de Etiquetas - Cliente";
            this.WindowState = System.Windows.Forms.FormWindowState.Maximized;
            this.Load += new System.EventHandler(this.EtiquetaCliente_Load);
            this.ResumeLayout(false);
        }
        #endregion

        private Telerik.ReportViewer.WinForms.ReportViewer rpv;
    }
}
