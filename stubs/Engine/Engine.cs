// Stand-in do Weltelin Engine (o servidor do ERP), para rodar e testar o Weltelin ERP NFe Starter nesta máquina.
// Fala o protocolo que EngServicoClienteHttp usa: POST de formulário em /EngServicoXml com Metodo=AbrirSessao
// (Usuario, Senha) ou Metodo=Execute (Servico, Empresa, SessionID, Parametros em hexa). Responde o XML de
// EngServicoRetorno (raiz EngRetorno). Os registros do ERP ficam em dados.xml; um GET mostra como estão agora.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;

namespace Weltelin.Stubs.Engine
{
    [XmlRoot("EngRetorno")]
    public class EngRetorno
    {
        public string Codigo { get; set; } = "SemErro";
        public string MensagemRetorno { get; set; } = string.Empty;
        public string SessionID { get; set; } = string.Empty;
        public int Empresa { get; set; }
        public DataSet DataSetAssociado { get; set; }
    }

    /// <summary>Erro que o serviço devolve ao cliente com o seu código.</summary>
    public class ErroEngine : Exception
    {
        public string Codigo { get; }
        public ErroEngine(string codigo, string mensagem) : base(mensagem) { Codigo = codigo; }
    }

    public static partial class Engine
    {
        public static DataSet Dados { get; private set; }
        private static readonly HashSet<string> Sessoes = new HashSet<string>();
        private static readonly object Trava = new object();

        public static void Main(string[] args)
        {
            int porta = args.Length > 0 ? int.Parse(args[0]) : 8090;
            string arquivo = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dados.xml");
            Iniciar(porta, arquivo);
            Console.WriteLine("Weltelin Engine (stand-in) em http://localhost:{0}/EngServicoXml, dados de {1}", porta, arquivo);
            Thread.Sleep(Timeout.Infinite);
        }

        public static System.Net.HttpListener Iniciar(int porta, string arquivoDados)
        {
            Dados = new DataSet("dados");
            Dados.ReadXml(arquivoDados);
            return Servidor.Iniciar(porta, Atender);
        }

        private static Resposta Atender(string metodo, string caminho, string corpo)
        {
            if (metodo == "GET")
                lock (Trava) return Resposta.Texto(Dados.GetXml());
            if (!caminho.Equals("/EngServicoXml", StringComparison.OrdinalIgnoreCase))
                return Resposta.Texto("Não encontrado", 404, "text/plain");

            var form = Servidor.LerFormulario(corpo);
            var retorno = new EngRetorno();
            try
            {
                lock (Trava)
                {
                    if (form["Metodo"] == "AbrirSessao")
                        retorno.MensagemRetorno = AbrirSessao(form["Usuario"], form["Senha"]);
                    else if (form["Metodo"] == "Execute")
                    {
                        retorno.Empresa = int.Parse(form["Empresa"]);
                        if (!Sessoes.Contains(form["SessionID"] ?? string.Empty))
                            throw new ErroEngine("SessaoInvalida", "Sessão inválida ou expirada");
                        var resultado = Executar(form["Servico"], retorno.Empresa, LerParametros(form["Parametros"]));
                        if (resultado is DataSet ds) retorno.DataSetAssociado = ds;
                        else retorno.MensagemRetorno = (string)resultado;
                    }
                    else
                        throw new ErroEngine("MetodoInvalido", "Método desconhecido: " + form["Metodo"]);
                }
            }
            catch (ErroEngine ex)
            {
                retorno.Codigo = ex.Codigo;
                retorno.MensagemRetorno = ex.Message;
            }

            using var ms = new MemoryStream();
            using (var xw = XmlWriter.Create(ms, new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
                new XmlSerializer(typeof(EngRetorno)).Serialize(xw, retorno);
            return new Resposta { Corpo = ms.ToArray() };
        }

        private static string AbrirSessao(string usuario, string senha)
        {
            if (!Dados.Tables["usuarios"].Rows.Cast<DataRow>().Any(r => (string)r["usuario"] == usuario && (string)r["senha"] == senha))
                throw new ErroEngine("UsuarioSenhaInvalidos", "Usuário ou senha inválidos");
            var sessao = Guid.NewGuid().ToString("N");
            Sessoes.Add(sessao);
            return sessao;
        }

        /// <summary>Hexa "3C-70-..." do XML &lt;parametros&gt;, cujos valores também vêm em hexa.</summary>
        private static NameValueCollection LerParametros(string hexa)
        {
            var pars = new NameValueCollection();
            if (string.IsNullOrEmpty(hexa)) return pars;
            var doc = new XmlDocument();
            doc.LoadXml(DeHexa(hexa));
            foreach (XmlElement p in doc.GetElementsByTagName("parametro"))
                pars[p.GetAttribute("campo")] = p.GetAttribute("hexa") == "1" ? DeHexa(p.GetAttribute("valor")) : p.GetAttribute("valor");
            return pars;
        }

        private static object Executar(string servico, int empresa, NameValueCollection pars)
        {
            switch (servico)
            {
                case "ErpCliente;Etiqueta": return EtiquetaCliente(empresa, pars);
                case "ErpPedido;Etiqueta": return EtiquetaPedido(empresa, pars);
                case "ErpRomaneio;EtiquetaCorreios": return EtiquetaCorreios(empresa, pars);
                case "ErpEtiqueta;Desenhada": return EtiquetaDesenhada(pars);
                case "ErpNotaFiscal;GerarNfe40": return GerarNfe(empresa, pars, "55");
                case "ErpNotaFiscal;GerarNfce40": return GerarNfe(empresa, pars, "65");
                case "ErpNotaFiscal;ValidarXmlNfeEmissao":
                case "ErpNotaFiscal;ValidarXmlNfseEmissao": return ValidarXml(pars);
                case "ErpNotaFiscal;GravarProtocolo": return GravarProtocolo(pars);
                case "ErpNotaFiscal;ConsultarCancelamento": return ConsultarCancelamento(empresa, pars);
                case "ErpNotaFiscal;CancelarNFe": return CancelarNota(pars, "Cancelamento de NF-e homologado");
                case "ErpNotaFiscal;CancelarNFSe": return CancelarNota(pars, "Cancelamento de NFS-e registrado");
                case "ErpNotaFiscal;GerarNfse": return GerarNfse(empresa, pars);
                case "ErpNotaFiscalEmitidaEvento;EmitirA3": return EmitirEventoNfe(empresa, pars);
                case "ErpNotaFiscalEmitidaEvento;TratarEnvioA3": return TratarEventoNfe(pars);
                case "ErpManifestoDocumentoFiscal;EmitirA3": return EmitirMdfe(empresa, pars);
                case "ErpManifestoDocumentoFiscal;EncerrarA3": return EventoMdfe(empresa, pars, "110112");
                case "ErpManifestoDocumentoFiscal;CancelarA3": return EventoMdfe(empresa, pars, "110111");
                case "ErpManifestoDocumentoFiscal;TratarEnvioA3": return TratarEnvioMdfe(pars);
                case "ErpManifestoDocumentoFiscal;TratarEventoA3": return TratarEventoMdfe(pars);
                default: throw new ErroEngine("ServicoInexistente", "Serviço não encontrado: " + servico);
            }
        }

        // ---------- registros ----------

        private static DataTable Tabela(string nome)
        {
            if (!Dados.Tables.Contains(nome)) Dados.Tables.Add(nome);
            return Dados.Tables[nome];
        }

        private static DataRow Registro(string tabela, string campo, string valor, string descricao)
        {
            var t = Tabela(tabela);
            return (t.Columns.Contains(campo) ? t.Rows.Cast<DataRow>().FirstOrDefault(r => Convert.ToString(r[campo]) == valor) : null)
                ?? throw new ErroEngine("RegistroNaoEncontrado", descricao + " " + valor + " não encontrado(a)");
        }

        private static string Campo(DataRow r, string campo) => r.Table.Columns.Contains(campo) ? Convert.ToString(r[campo]) : string.Empty;

        /// <summary>Grava no registro os campos recebidos (cria as colunas que faltam).</summary>
        private static void Gravar(DataRow r, NameValueCollection pars)
        {
            foreach (string k in pars.AllKeys) Gravar(r, k, pars[k]);
        }

        private static void Gravar(DataRow r, string campo, string valor)
        {
            if (!r.Table.Columns.Contains(campo)) r.Table.Columns.Add(campo);
            r[campo] = valor;
        }

        private static DataRow NovoRegistro(string tabela, string chave)
        {
            var t = Tabela(tabela);
            if (!t.Columns.Contains(chave)) t.Columns.Add(chave);
            var r = t.NewRow();
            r[chave] = (t.Rows.Count + 1).ToString();
            t.Rows.Add(r);
            return r;
        }

        private static DataRow Empresa(int empresa) => Registro("empresas", "empresa", empresa.ToString(), "Empresa");
        private static string UrlFisco => Campo(Tabela("configuracoes").Rows[0], "url_fisco");

        // ---------- utilitários ----------

        public static string Hexa(string texto) => BitConverter.ToString(Encoding.UTF8.GetBytes(texto));
        public static string DeHexa(string hexa) => Encoding.UTF8.GetString(hexa.Split('-').Select(h => Convert.ToByte(h, 16)).ToArray());
        private static string B64(string texto) => Convert.ToBase64String(Encoding.UTF8.GetBytes(texto));
        private static string DeB64(string b64) => Encoding.UTF8.GetString(Convert.FromBase64String(b64));
        private static string Dec(decimal v) => v.ToString("0.00", CultureInfo.InvariantCulture);
        private static decimal Num(string v) => decimal.Parse(v, CultureInfo.InvariantCulture);
        private static string Esc(string v) => System.Security.SecurityElement.Escape(v);
        private static string Agora => DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + "-03:00";

        /// <summary>Chave de acesso de 44 dígitos com o dígito verificador (módulo 11).</summary>
        public static string ChaveAcesso(string cuf, DateTime data, string cnpj, string modelo, int serie, long numero, int codigo)
        {
            var b = cuf + data.ToString("yyMM") + cnpj + modelo + serie.ToString("000") + numero.ToString("000000000") + "1" + codigo.ToString("00000000");
            int soma = 0, peso = 2;
            for (int i = b.Length - 1; i >= 0; i--, peso = peso == 9 ? 2 : peso + 1)
                soma += (b[i] - '0') * peso;
            int dv = 11 - soma % 11;
            return b + (dv >= 10 ? 0 : dv);
        }

        /// <summary>Lê cStat, xMotivo e nProt do primeiro elemento com esse nome no XML de retorno.</summary>
        private static (string cStat, string xMotivo, string nProt) LerRetorno(string xml, string elemento)
        {
            var doc = new XmlDocument();
            doc.LoadXml(xml);
            var e = doc.GetElementsByTagName(elemento).Cast<XmlElement>().LastOrDefault()
                ?? throw new ErroEngine("RetornoInvalido", "Retorno sem " + elemento);
            return (e["cStat"]?.InnerText, e["xMotivo"]?.InnerText, e["nProt"]?.InnerText);
        }

        private static string ValidarXml(NameValueCollection pars)
        {
            if (!(pars["xml"] ?? string.Empty).Contains("<SignatureValue"))
                throw new ErroEngine("XmlInvalido", "XML " + pars["Id"] + " sem assinatura digital");
            return "XML válido";
        }

        private static string GravarProtocolo(NameValueCollection pars)
        {
            Gravar(Registro("notas", "nfe_id", pars["nfe_id"], "Nota fiscal"), pars);
            return "Protocolo gravado";
        }

        private static string CancelarNota(NameValueCollection pars, string mensagem)
        {
            var nota = Registro("notas", "nfe_id", pars["nfe_id"], "Nota fiscal");
            Gravar(Registro("eventos", "nft_id", pars["nft_id"], "Evento"), "xml_retorno", pars["xmlcanc"]);
            Gravar(nota, pars);
            Gravar(nota, "cancelada", "true");
            return mensagem;
        }
    }
}
