/*
 * Prints labels drawn directly with GDI+ from a layout stored in the ERP. The constructor fetches
 * two tables from the named service: one row of values per label, and one row per field giving its
 * column, position, size, font and kind. Imprimir sends the labels to a named printer. The
 * PrintPage handler draws one data row per page and advances a shared counter until every row is
 * printed.
 */
using System;
using System.Data;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Windows.Forms;

namespace Weltelin.ERP.NFE.Starter
{
    public class EtiquetaDesenhada
    {
        /// <summary>
        /// Table 0 of the service result, one row per label; its first row also carries the label
        /// size.
        /// </summary>
        private DataTable EtiquetaDados { get; set; }
        /// <summary>
        /// Table 1: the fields drawn on every label, each naming a column of EtiquetaDados.
        /// </summary>
        private DataTable EtiquetaCampos { get; set; }
        /// <summary>
        /// 1-based index of the data row being printed, shared by Imprimir and the PrintPage
        /// handler.
        /// </summary>
        private int Folha { get; set; }

        /// <summary>
        /// Fonte is the service name, and ChaveCampo with ChaveID is the single parameter sent; a
        /// failed call throws ArgumentException with the service message.
        /// </summary>
        public EtiquetaDesenhada(string UrlWeltelin, int Empresa, string SessionID, string Fonte, string ChaveCampo, string ChaveID)
        {
            // Obtém as informações da etiqueta na API.
            IEngServicoCliente executor = EngServicoFactory.Create();
            System.Collections.Specialized.NameValueCollection nvc = new System.Collections.Specialized.NameValueCollection();
            nvc[ChaveCampo] = ChaveID;

            EngServicoRetorno retorno = executor.Execute(UrlWeltelin, Fonte, Empresa, SessionID, nvc);
            if (!retorno.Sucesso)
            {
                throw new ArgumentException(retorno.MensagemRetorno);
            }

            EtiquetaDados = retorno.DataSetAssociado.Tables[0];
            EtiquetaCampos = retorno.DataSetAssociado.Tables[1];

            Folha = 1;
        }

        public void Imprimir(string Impressora)
        {
            // Nothing prints when the first row has no etq_id. The counter is reset so that each
            // call starts again at the first row.
            if (EtiquetaDados.Rows[0]["etq_id"] == DBNull.Value) return;
            Folha = 1;

            PrintDocument pd = new PrintDocument();

            // Define o tamanho da etiqueta
            int largura = Convert.ToInt32(Convert.ToDecimal(EtiquetaDados.Rows[0]["etq_largura"]) / 25.4m * 100);
            // PaperSize takes hundredths of an inch, so millimetres are divided by 25.4 and
            // multiplied by 100; 50 mm gives 196.85, which rounds to 197.
            int altura = Convert.ToInt32(Convert.ToDecimal(EtiquetaDados.Rows[0]["etq_altura"]) / 25.4m * 100);

            PaperSize customPaperSize = new PaperSize("Custom Size", largura, altura);
            pd.PrinterSettings.DefaultPageSettings.PaperSize = customPaperSize;
            pd.DefaultPageSettings.PaperSize = customPaperSize;

            // Define o nome da impressora e ativa o modo silencioso
            pd.DefaultPageSettings.PrinterSettings.PrinterName = Impressora;
            // StandardPrintController prints without showing the progress dialog.
            pd.PrintController = new StandardPrintController();

            // Define o evento para desenhar na impressão
            pd.PrintPage += new PrintPageEventHandler(ImpressaoEtiqueta);

            // Imprime
            pd.Print();
        }


        private void ImpressaoEtiqueta(object sender, PrintPageEventArgs e)
        {
            // Millimetre page units make ecm_x, ecm_y, ecm_largura and ecm_altura millimetres.
            e.Graphics.PageUnit = GraphicsUnit.Millimeter;

            using (Brush brush = new SolidBrush(Color.Black))
            using (Pen penLinhaContinua = new Pen(Color.Black, 0.5f))
            using (Pen penLinhaEspessa = new Pen(Color.Black, 1f))
            using (Pen penLinhaContinuaReduzida = new Pen(Color.Black, 0.5f))
            using (Pen penLinhaEspessaReduzida = new Pen(Color.Black, 1f))
            {
                penLinhaContinua.DashStyle = System.Drawing.Drawing2D.DashStyle.Solid;
                penLinhaEspessa.DashStyle = System.Drawing.Drawing2D.DashStyle.Solid;
                // The reduced variants use dashed lines at the same widths as their solid
                // counterparts.
                penLinhaContinuaReduzida.DashStyle = System.Drawing.Drawing2D.DashStyle.Dash;
                penLinhaEspessaReduzida.DashStyle = System.Drawing.Drawing2D.DashStyle.Dash;

                foreach (DataRow row in EtiquetaCampos.Rows)
                {
                    // Each field's ecm_campo_id names a column of the current data row. An unknown
                    // column throws, and empty values are skipped.
                    string valor = EtiquetaDados.Rows[Folha - 1][row["ecm_campo_id"].ToString()].ToString();

                    if (string.IsNullOrEmpty(valor)) continue;

                    // Obtém dados para impressão do texto
                    float fontSize = Convert.ToSingle(row["ecm_font_size"]);
                    // Bold and italic flags are OR-ed onto Regular, and the size is in points of
                    // Arial.
                    FontStyle fontStyle = FontStyle.Regular;
                    if (Convert.ToBoolean(row["ecm_font_bold"]))
                        fontStyle |= FontStyle.Bold;
                    if (Convert.ToBoolean(row["ecm_font_italic"]))
                        fontStyle |= FontStyle.Italic;

                    using (Font font = new Font("Arial", fontSize, fontStyle))
                    {
                        int x = Convert.ToInt32(row["ecm_x"]);
                        int y = Convert.ToInt32(row["ecm_y"]);
                        int width = Convert.ToInt32(row["ecm_largura"]);
                        int height = Convert.ToInt32(row["ecm_altura"]);

                        Rectangle rect = new Rectangle(x, y, width, height);

                        // Kind 1 draws text wrapped inside the box, 3 decodes a Base64 image and
                        // stretches it to the box, and 4 to 7 outline the box; other values draw
                        // nothing.
                        switch (Convert.ToInt32(row["ecm_campo_id_tp"]))
                        {
                            case 1: // Texto
                                e.Graphics.DrawString(valor, font, brush, rect);
                                break;
                            case 2: // Código de barras Code128
                                break;
                            case 3: // Imagem em base64
                                byte[] imageBytes = Convert.FromBase64String(valor);
                                using (MemoryStream ms = new MemoryStream(imageBytes))
                                {
                                    using (Image image = Image.FromStream(ms))
                                        e.Graphics.DrawImage(image, rect);
                                }
                                break;
                            case 4: // Desenho - Linha Cheia
                                e.Graphics.DrawRectangle(penLinhaContinua, rect);
                                break;
                            case 5: // Desenho - Linha Espessa
                                e.Graphics.DrawRectangle(penLinhaEspessa, rect);
                                break;
                            case 6: // Desenho - Linha Cheia Reduzida
                                e.Graphics.DrawRectangle(penLinhaContinuaReduzida, rect);
                                break;
                            case 7: // Desenho - Linha Espessa Reduzida
                                e.Graphics.DrawRectangle(penLinhaEspessaReduzida, rect);
                                break;
                            default:
                                break;
                        }
                    }
                }

                Folha++;
                // With three data rows, Folha is 2 after page one, so more pages follow; after
                // page three it is 4, and printing stops.
                e.HasMorePages = Folha <= EtiquetaDados.Rows.Count;
            }
        }

        /// <summary>
        /// Fits an image inside maxWidth by maxHeight while keeping its aspect ratio. For example,
        /// 400x200 into 100x100 uses min(0.25, 0.5) = 0.25 and gives 100x50. Sizes are truncated,
        /// and the caller owns the returned Bitmap.
        /// </summary>
        public Image ScaleImage(Image image, int maxWidth, int maxHeight)
        {
            var ratioX = (double)maxWidth / image.Width;
            var ratioY = (double)maxHeight / image.Height;
            var ratio = Math.Min(ratioX, ratioY);

            var newWidth = (int)(image.Width * ratio);
            var newHeight = (int)(image.Height * ratio);

            var newImage = new Bitmap(newWidth, newHeight);

            using (var graphics = Graphics.FromImage(newImage))
            {
                graphics.DrawImage(image, 0, 0, newWidth, newHeight);
            }

            return newImage;
        }
    }
}
