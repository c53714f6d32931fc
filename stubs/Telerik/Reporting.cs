// Stand-in for Telerik Reporting (a renderer, not served by NuGet): only the members the label
// windows of Weltelin ERP NFe Starter call, a reader for their .trdx files and a small layout engine.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Xml;
using Telerik.Reporting.Drawing;

namespace Telerik.Reporting.Drawing
{
    public enum UnitType { Pixel, Point, Inch, Cm, Mm }

    public struct Unit
    {
        public Unit(double value, UnitType type) { Value = (float)value; Type = type; }
        public float Value { get; }
        public UnitType Type { get; }

        public float EmMilimetros => Type switch
        {
            UnitType.Cm => Value * 10f,
            UnitType.Inch => Value * 25.4f,
            UnitType.Point => Value * 25.4f / 72f,
            UnitType.Pixel => Value * 25.4f / 96f,
            _ => Value,
        };

        /// <summary>Lê "2.5cm", "9pt", "100mm".</summary>
        public static Unit Parse(string texto)
        {
            texto = (texto ?? "0mm").Trim();
            var tipos = new Dictionary<string, UnitType> { ["cm"] = UnitType.Cm, ["mm"] = UnitType.Mm, ["pt"] = UnitType.Point, ["in"] = UnitType.Inch, ["px"] = UnitType.Pixel };
            foreach (var t in tipos)
                if (texto.EndsWith(t.Key, StringComparison.OrdinalIgnoreCase))
                    return new Unit(double.Parse(texto.Substring(0, texto.Length - 2), CultureInfo.InvariantCulture), t.Value);
            return new Unit(double.Parse(texto, CultureInfo.InvariantCulture), UnitType.Pixel);
        }
    }

    public struct SizeU
    {
        public SizeU(Unit width, Unit height) { Width = width; Height = height; }
        public Unit Width { get; set; }
        public Unit Height { get; set; }
    }

    public struct PointU
    {
        public PointU(Unit x, Unit y) { X = x; Y = y; }
        public Unit X { get; set; }
        public Unit Y { get; set; }
    }

    public class MarginsU
    {
        public Unit Top { get; set; }
        public Unit Left { get; set; }
        public Unit Bottom { get; set; }
        public Unit Right { get; set; }
    }

    public class Font
    {
        public Unit Size { get; set; } = new Unit(10, UnitType.Point);
    }

    public class Style
    {
        public Font Font { get; } = new Font();
    }
}

namespace Telerik.Reporting
{
    public class ReportItemBase
    {
        public string Name { get; set; }
        public List<ReportItemBase> Items { get; } = new List<ReportItemBase>();
    }

    public class ReportItem : ReportItemBase
    {
        public PointU Location { get; set; }
        public SizeU Size { get; set; }
        public Style Style { get; } = new Style();
    }

    public class TextBox : ReportItem
    {
        public string Value { get; set; }
    }

    public class DetailSection : ReportItemBase
    {
        public Unit Height { get; set; }
    }

    public class PageSettings
    {
        public SizeU PaperSize { get; set; }
        public System.Drawing.Printing.PaperKind PaperKind { get; set; }
        public int ColumnCount { get; set; } = 1;
        public Unit ColumnSpacing { get; set; }
        public MarginsU Margins { get; } = new MarginsU();
    }

    public class Report : ReportItemBase
    {
        public PageSettings PageSettings { get; } = new PageSettings();
        public object DataSource { get; set; }
    }

    public class ObjectDataSource
    {
        public object DataSource { get; set; }
    }

    public abstract class ReportSource { }

    public class InstanceReportSource : ReportSource
    {
        public Report ReportDocument { get; set; }
    }

    public class UriReportSource : ReportSource
    {
        public string Uri { get; set; }
    }
}

namespace Telerik.Reporting.XmlSerialization
{
    /// <summary>Lê o .trdx (Report / PageSettings / Items / DetailSection / TextBox) para o modelo acima.</summary>
    public class ReportXmlSerializer
    {
        public object Deserialize(XmlReader leitor)
        {
            var doc = new XmlDocument();
            doc.Load(leitor);
            var raiz = doc.DocumentElement;
            var report = new Report { Name = raiz.GetAttribute("Name") };
            foreach (XmlElement e in raiz.ChildNodes.OfType<XmlElement>())
            {
                if (e.LocalName == "PageSettings")
                {
                    var ps = report.PageSettings;
                    if (e.HasAttribute("ColumnCount")) ps.ColumnCount = int.Parse(e.GetAttribute("ColumnCount"));
                    ps.ColumnSpacing = Unit.Parse(e.GetAttribute("ColumnSpacing"));
                    foreach (XmlElement f in e.ChildNodes.OfType<XmlElement>())
                    {
                        if (f.LocalName == "PaperSize") ps.PaperSize = new SizeU(Unit.Parse(f.GetAttribute("Width")), Unit.Parse(f.GetAttribute("Height")));
                        if (f.LocalName == "Margins")
                        {
                            ps.Margins.Top = Unit.Parse(f.GetAttribute("Top"));
                            ps.Margins.Left = Unit.Parse(f.GetAttribute("Left"));
                            ps.Margins.Bottom = Unit.Parse(f.GetAttribute("Bottom"));
                            ps.Margins.Right = Unit.Parse(f.GetAttribute("Right"));
                        }
                    }
                }
                if (e.LocalName == "Items") LerItens(e, report);
            }
            return report;
        }

        private static void LerItens(XmlElement itens, ReportItemBase pai)
        {
            foreach (XmlElement e in itens.ChildNodes.OfType<XmlElement>())
            {
                ReportItemBase item;
                // Only DetailSection and TextBox elements are read. Any other item, such as a
                // picture, a barcode or a page header, is skipped together with its children,
                // whereas the Telerik serializer loads every item type.
                if (e.LocalName == "DetailSection")
                    item = new DetailSection { Height = Unit.Parse(e.GetAttribute("Height")) };
                else if (e.LocalName == "TextBox")
                {
                    var tb = new TextBox
                    {
                        Value = e.GetAttribute("Value"),
                        Location = new PointU(Unit.Parse(e.GetAttribute("Left")), Unit.Parse(e.GetAttribute("Top"))),
                        Size = new SizeU(Unit.Parse(e.GetAttribute("Width")), Unit.Parse(e.GetAttribute("Height"))),
                    };
                    if (e["Style"]?["Font"] is XmlElement fonte) tb.Style.Font.Size = Unit.Parse(fonte.GetAttribute("Size"));
                    item = tb;
                }
                else continue;
                item.Name = e.GetAttribute("Name");
                pai.Items.Add(item);
                if (e["Items"] is XmlElement filhos) LerItens(filhos, item);
            }
        }
    }
}

namespace Telerik.Reporting.Processing
{
    /// <summary>Um texto posto na página, em milímetros.</summary>
    public class TextoRenderizado
    {
        public string Texto;
        public float X, Y, Largura, Altura, TamanhoFonte;
    }

    /// <summary>Distribui as linhas da primeira tabela da fonte de dados pelas colunas e páginas do relatório.</summary>
    public static class ReportProcessor
    {
        public static List<List<TextoRenderizado>> Renderizar(Report report)
        {
            var paginas = new List<List<TextoRenderizado>>();
            var dados = (report.DataSource as ObjectDataSource)?.DataSource ?? report.DataSource;
            // Only the first table of a DataSet is used and no data member is consulted, unlike
            // Telerik, which binds the member the report names.
            var tabela = dados is DataSet ds ? ds.Tables[0] : dados as DataTable;
            var detalhe = report.Items.OfType<DetailSection>().FirstOrDefault();
            if (tabela == null || detalhe == null) return paginas;

            var ps = report.PageSettings;
            int colunas = Math.Max(1, ps.ColumnCount);
            float espaco = ps.ColumnSpacing.EmMilimetros;
            float larguraColuna = (ps.PaperSize.Width.EmMilimetros - ps.Margins.Left.EmMilimetros - ps.Margins.Right.EmMilimetros - espaco * (colunas - 1)) / colunas;
            float alturaDetalhe = Math.Max(1f, detalhe.Height.EmMilimetros);
            int linhasPorPagina = Math.Max(1, (int)((ps.PaperSize.Height.EmMilimetros - ps.Margins.Top.EmMilimetros - ps.Margins.Bottom.EmMilimetros) / alturaDetalhe));

            for (int i = 0; i < tabela.Rows.Count; i++)
            {
                int naPagina = i % (colunas * linhasPorPagina);
                if (naPagina == 0) paginas.Add(new List<TextoRenderizado>());
                float x0 = ps.Margins.Left.EmMilimetros + (naPagina % colunas) * (larguraColuna + espaco);
                float y0 = ps.Margins.Top.EmMilimetros + (naPagina / colunas) * alturaDetalhe;
                // Only TextBox items placed directly in the detail section are laid out. Nested
                // items and any other report sections are not drawn, unlike Telerik, which renders
                // them all.
                foreach (var tb in detalhe.Items.OfType<TextBox>())
                {
                    paginas[paginas.Count - 1].Add(new TextoRenderizado
                    {
                        Texto = Avaliar(tb.Value, tabela.Rows[i]),
                        X = x0 + tb.Location.X.EmMilimetros,
                        Y = y0 + tb.Location.Y.EmMilimetros,
                        Largura = tb.Size.Width.EmMilimetros,
                        Altura = tb.Size.Height.EmMilimetros,
                        TamanhoFonte = tb.Style.Font.Size.Value,
                    });
                }
            }
            return paginas;
        }

        /// <summary>"= Fields.coluna" lê a coluna da linha; outro texto fica como está.</summary>
        private static string Avaliar(string valor, DataRow linha)
        {
            var v = (valor ?? string.Empty).Trim();
            // Only a bare field reference is understood. Any other text after "=", such as a
            // function, an operator or an aggregate, is looked up as a column name and gives an
            // empty string when none matches, whereas Telerik evaluates full expressions.
            if (!v.StartsWith("=")) return valor;
            v = v.Substring(1).Trim();
            if (v.StartsWith("Fields.")) v = v.Substring(7);
            return linha.Table.Columns.Contains(v) ? Convert.ToString(linha[v], CultureInfo.InvariantCulture) : string.Empty;
        }
    }
}
