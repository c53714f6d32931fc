// Serviços do stand-in do Weltelin Engine: cada um calcula a resposta a partir dos parâmetros e dos registros.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Linq;
using System.Text;
using System.Xml;

namespace Weltelin.Stubs.Engine
{
    public static partial class Engine
    {
        private const string NsNfe = "http://www.portalfiscal.inf.br/nfe";
        private const string NsMdfe = "http://www.portalfiscal.inf.br/mdfe";

        // ---------- etiquetas ----------

        private static Dictionary<string, string> Endereco(DataRow cliente) => new Dictionary<string, string>
        {
            ["nome"] = Campo(cliente, "nome"), ["endereco"] = Campo(cliente, "endereco"),
            ["cidade"] = Campo(cliente, "cidade"), ["uf"] = Campo(cliente, "uf"), ["cep"] = Campo(cliente, "cep"),
        };

        private static DataRow ClienteDaVenda(DataRow venda) => Registro("clientes", "cle_id", Campo(venda, "cle_id"), "Cliente");

        /// <summary>Tabela 0: as linhas a imprimir; tabela 1: a configuração da folha de etiquetas.</summary>
        private static DataSet Etiqueta(IEnumerable<Dictionary<string, string>> linhas, DataRow configuracao)
        {
            var ds = new DataSet("etiqueta");
            ds.Tables.Add(ParaTabela("dados", linhas));
            ds.Tables.Add(ParaTabela("configuracao", new[] { configuracao.Table.Columns.Cast<DataColumn>().ToDictionary(c => c.ColumnName, c => configuracao.IsNull(c) ? null : Campo(configuracao, c.ColumnName)) }));
            return ds;
        }

        private static DataTable ParaTabela(string nome, IEnumerable<Dictionary<string, string>> linhas)
        {
            var t = new DataTable(nome);
            foreach (var l in linhas)
            {
                foreach (var k in l.Keys.Where(k => !t.Columns.Contains(k))) t.Columns.Add(k);
                var r = t.NewRow();
                foreach (var kv in l) r[kv.Key] = (object)kv.Value ?? DBNull.Value;
                t.Rows.Add(r);
            }
            return t;
        }

        /// <summary>A configuração da empresa, ou a geral (sem empresa) daquele tipo de etiqueta; campo sem valor vai nulo.</summary>
        private static DataRow ConfiguracaoEtiqueta(string tipo, int empresa)
            => Tabela("etiquetas").Rows.Cast<DataRow>().FirstOrDefault(r => Campo(r, "tipo") == tipo && Campo(r, "empresa") == empresa.ToString())
                ?? Registro("etiquetas", "tipo", tipo, "Configuração de etiqueta");

        private static DataSet EtiquetaCliente(int empresa, NameValueCollection pars)
            => Etiqueta(new[] { Endereco(Registro("clientes", "cle_id", pars["cle_id"], "Cliente")) }, ConfiguracaoEtiqueta("cliente", empresa));

        private static DataSet EtiquetaPedido(int empresa, NameValueCollection pars)
        {
            var linha = Endereco(ClienteDaVenda(Registro("vendas", "vda_id", pars["vda_id"], "Venda")));
            linha["vda_id"] = pars["vda_id"];
            return Etiqueta(new[] { linha }, ConfiguracaoEtiqueta("pedido", empresa));
        }

        private static DataSet EtiquetaCorreios(int empresa, NameValueCollection pars)
        {
            var venda = Registro("vendas", "vda_id", pars["vda_id"], "Venda");
            var linha = Endereco(ClienteDaVenda(venda));
            linha["rastreio"] = Campo(venda, "rastreio");
            return Etiqueta(new[] { linha }, ConfiguracaoEtiqueta("correios", empresa));
        }

        /// <summary>Uma etiqueta por item da venda; tabela 1: os campos desenhados.</summary>
        private static DataSet EtiquetaDesenhada(NameValueCollection pars)
        {
            var venda = Registro("vendas", "vda_id", pars["vda_id"], "Venda");
            var modelo = Tabela("etiqueta_desenhada").Rows[0];
            var cliente = ClienteDaVenda(venda);
            var linhas = Itens(venda).Select(item =>
            {
                var l = Endereco(cliente);
                l["etq_id"] = Campo(modelo, "etq_id");
                l["etq_largura"] = Campo(modelo, "etq_largura");
                l["etq_altura"] = Campo(modelo, "etq_altura");
                l["descricao"] = Campo(item, "descricao");
                l["moldura"] = "1";
                return l;
            });
            var ds = new DataSet("etiqueta");
            ds.Tables.Add(ParaTabela("dados", linhas));
            ds.Tables.Add(Tabela("etiqueta_campos").Copy());
            return ds;
        }

        // ---------- NF-e / NFC-e ----------

        private static IEnumerable<DataRow> Itens(DataRow venda)
            => Tabela("itens").Rows.Cast<DataRow>().Where(r => Campo(r, "vda_id") == Campo(venda, "vda_id"));

        /// <summary>A nota da venda naquele modelo (criada na primeira vez).</summary>
        private static DataRow NotaDaVenda(DataRow venda, string modelo)
        {
            var nota = Tabela("notas").Columns.Contains("vda_id")
                ? Tabela("notas").Rows.Cast<DataRow>().FirstOrDefault(r => Campo(r, "vda_id") == Campo(venda, "vda_id") && Campo(r, "modelo") == modelo)
                : null;
            if (nota != null) return nota;
            nota = NovoRegistro("notas", "nfe_id");
            Gravar(nota, "vda_id", Campo(venda, "vda_id"));
            Gravar(nota, "modelo", modelo);
            Gravar(nota, "numero", Campo(nota, "nfe_id"));
            return nota;
        }

        private static string GerarNfe(int empresa, NameValueCollection pars, string modelo)
        {
            var venda = Registro("vendas", "vda_id", pars["vda_id"], "Venda");
            var emp = Empresa(empresa);
            var cliente = ClienteDaVenda(venda);
            var nota = NotaDaVenda(venda, modelo);
            var data = DateTime.Parse(Campo(venda, "data"));
            long numero = long.Parse(Campo(nota, "numero"));
            var chave = ChaveAcesso(Campo(emp, "cuf"), data, Campo(emp, "cnpj"), modelo, 1, numero, (int)(numero * 7919 % 100000000));
            Gravar(nota, "chave", chave);

            var xml = new StringBuilder();
            xml.Append($"<enviNFe xmlns=\"{NsNfe}\" versao=\"4.00\"><idLote>{Campo(nota, "nfe_id")}</idLote><indSinc>1</indSinc>");
            xml.Append($"<NFe><infNFe Id=\"NFe{chave}\" versao=\"4.00\"><ide><cUF>{Campo(emp, "cuf")}</cUF><cNF>{chave.Substring(35, 8)}</cNF><natOp>VENDA DE MERCADORIA</natOp>");
            xml.Append($"<mod>{modelo}</mod><serie>1</serie><nNF>{numero}</nNF><dhEmi>{data:yyyy-MM-ddTHH:mm:ss}-03:00</dhEmi><tpNF>1</tpNF><tpEmis>1</tpEmis><cDV>{chave.Substring(43)}</cDV><tpAmb>{Campo(emp, "tp_amb")}</tpAmb></ide>");
            xml.Append($"<emit><CNPJ>{Campo(emp, "cnpj")}</CNPJ><xNome>{Esc(Campo(emp, "razao"))}</xNome><IE>{Campo(emp, "ie")}</IE></emit>");
            xml.Append($"<dest><CNPJ>{Campo(cliente, "cnpj")}</CNPJ><xNome>{Esc(Campo(cliente, "nome"))}</xNome><enderDest><xLgr>{Esc(Campo(cliente, "endereco"))}</xLgr><xMun>{Esc(Campo(cliente, "cidade"))}</xMun><UF>{Campo(cliente, "uf")}</UF><CEP>{Campo(cliente, "cep").Replace("-", "")}</CEP></enderDest></dest>");
            decimal total = 0;
            int n = 0;
            foreach (var item in Itens(venda))
            {
                decimal q = Num(Campo(item, "quantidade")), v = Num(Campo(item, "valor"));
                total += q * v;
                xml.Append($"<det nItem=\"{++n}\"><prod><xProd>{Esc(Campo(item, "descricao"))}</xProd><qCom>{q}</qCom><vUnCom>{Dec(v)}</vUnCom><vProd>{Dec(q * v)}</vProd></prod></det>");
            }
            xml.Append($"<total><ICMSTot><vProd>{Dec(total)}</vProd><vNF>{Dec(total)}</vNF></ICMSTot></total></infNFe></NFe></enviNFe>");

            // Campos na ordem em que EmitirNFe os lê
            var campos = new[]
            {
                Hexa(xml.ToString()), "NFe" + chave, Campo(nota, "nfe_id"), UrlFisco + "/NFeAutorizacao4", UrlFisco + "/NFeRetAutorizacao4",
                UrlFisco + "/consulta", UrlFisco + "/consulta", Campo(emp, "tp_amb"), UrlFisco + "/consulta", data.ToString("yyyy-MM-dd HH:mm:ss"),
                "", "", "", "1", Campo(emp, "certificado_cnpj"), Campo(emp, "utilizar_tls"),
            };
            // Sem utilizar_tls (ERP anterior ao campo) vão só os 15 primeiros
            return Hexa(string.Join(";", campos.Take(Campo(emp, "utilizar_tls") == "" ? 15 : 16)));
        }

        private static string ConsultarCancelamento(int empresa, NameValueCollection pars)
        {
            var nota = Registro("notas", "nfe_id", pars["nfe_id"], "Nota fiscal");
            if (Campo(nota, "nfe_situacao") != "100")
                throw new ErroEngine("NotaNaoAutorizada", "A nota " + pars["nfe_id"] + " não está autorizada");
            var emp = Empresa(empresa);
            var evento = NovoRegistro("eventos", "nft_id");
            Gravar(evento, "nfe_id", pars["nfe_id"]);
            Gravar(evento, "tp_evento", "cancelamento");
            if (Campo(nota, "modelo") == "NFSe")
                return ConsultarCancelamentoNfse(emp, nota, evento, pars["nfe_justificativa"]);

            var chave = Campo(nota, "chave");
            var id = "ID110111" + chave + "01";
            var xml = $"<envEvento xmlns=\"{NsNfe}\" versao=\"1.00\"><idLote>{Campo(evento, "nft_id")}</idLote><evento versao=\"1.00\"><infEvento Id=\"{id}\">"
                + $"<cOrgao>{Campo(emp, "cuf")}</cOrgao><tpAmb>{Campo(emp, "tp_amb")}</tpAmb><CNPJ>{Campo(emp, "cnpj")}</CNPJ><chNFe>{chave}</chNFe><dhEvento>{Agora}</dhEvento>"
                + $"<tpEvento>110111</tpEvento><nSeqEvento>1</nSeqEvento><verEvento>1.00</verEvento><detEvento versao=\"1.00\"><descEvento>Cancelamento</descEvento>"
                + $"<nProt>{Campo(nota, "nfe_protocolo")}</nProt><xJust>{Esc(pars["nfe_justificativa"])}</xJust></detEvento></infEvento></evento></envEvento>";
            return Hexa(string.Join(";", id, Campo(emp, "certificado_cnpj"), Campo(evento, "nft_id"), UrlFisco + "/NFeRecepcaoEvento4", Hexa(xml), Campo(emp, "certificado_cnpj")));
        }

        /// <summary>Carta de correção: texto simples "url;CNPJ;Id;base64 do envEvento;tag".</summary>
        private static string EmitirEventoNfe(int empresa, NameValueCollection pars)
        {
            var evento = Registro("eventos", "nft_id", pars["nft_id"], "Evento");
            var nota = NotaDaVenda(Registro("vendas", "vda_id", Campo(evento, "vda_id"), "Venda"), "55");
            if (Campo(nota, "nfe_situacao") != "100")
                throw new ErroEngine("NotaNaoAutorizada", "A NF-e da venda " + Campo(evento, "vda_id") + " não está autorizada");
            var emp = Empresa(empresa);
            var chave = Campo(nota, "chave");
            var id = "ID" + Campo(evento, "tp_evento") + chave + "01";
            var xml = $"<envEvento xmlns=\"{NsNfe}\" versao=\"1.00\"><idLote>{pars["nft_id"]}</idLote><evento versao=\"1.00\"><infEvento Id=\"{id}\">"
                + $"<cOrgao>{Campo(emp, "cuf")}</cOrgao><tpAmb>{Campo(emp, "tp_amb")}</tpAmb><CNPJ>{Campo(emp, "cnpj")}</CNPJ><chNFe>{chave}</chNFe><dhEvento>{Agora}</dhEvento>"
                + $"<tpEvento>{Campo(evento, "tp_evento")}</tpEvento><nSeqEvento>1</nSeqEvento><verEvento>1.00</verEvento><detEvento versao=\"1.00\"><descEvento>Carta de Correcao</descEvento>"
                + $"<xCorrecao>{Esc(Campo(evento, "correcao"))}</xCorrecao></detEvento></infEvento></evento></envEvento>";
            return string.Join(";", UrlFisco + "/NFeRecepcaoEvento4", Campo(emp, "certificado_cnpj"), id, B64(xml), "infEvento");
        }

        private static string TratarEventoNfe(NameValueCollection pars)
        {
            var evento = Registro("eventos", "nft_id", pars["nft_id"], "Evento");
            var ret = LerRetorno(DeB64(pars["xml_retorno"]), "infEvento");
            Gravar(evento, "id_evento", pars["id_evento"]);
            Gravar(evento, "xml_conteudo", DeB64(pars["xml_conteudo"]));
            Gravar(evento, "xml_retorno", DeB64(pars["xml_retorno"]));
            Gravar(evento, "protocolo", ret.nProt);
            return "Evento registrado";
        }

        // ---------- NFS-e ----------

        private static string GerarNfse(int empresa, NameValueCollection pars)
        {
            var venda = Registro("vendas", "vda_id", pars["vda_id"], "Venda");
            var emp = Empresa(empresa);
            var cliente = ClienteDaVenda(venda);
            var nota = NotaDaVenda(venda, "NFSe");
            var item = Itens(venda).First();
            decimal valor = Itens(venda).Sum(i => Num(Campo(i, "quantidade")) * Num(Campo(i, "valor")));
            var data = DateTime.Parse(Campo(venda, "data"));
            string layout = Campo(emp, "layout_nfse"), numero = Campo(nota, "numero"), xml, id, url, acao = "", versao;

            if (layout == "101")
            {
                id = "RPS" + numero;
                url = UrlFisco + "/pmsp/lotenfe.asmx";
                versao = "1";
                acao = "http://www.prefeitura.sp.gov.br/nfe/ws/" + (Campo(emp, "tp_amb") == "2" ? "testeenvio" : "envioLoteRPS");
                var doc = new XmlDocument();
                doc.LoadXml($"<PedidoEnvioLoteRPS xmlns=\"http://www.prefeitura.sp.gov.br/nfe\"><Cabecalho xmlns=\"\" Versao=\"1\"><CPFCNPJRemetente><CNPJ>{Campo(emp, "cnpj")}</CNPJ></CPFCNPJRemetente>"
                    + $"<transacao>true</transacao><dtInicio>{data:yyyy-MM-dd}</dtInicio><dtFim>{data:yyyy-MM-dd}</dtFim><QtdRPS>1</QtdRPS><ValorTotalServicos>{Dec(valor)}</ValorTotalServicos><ValorTotalDeducoes>0.00</ValorTotalDeducoes></Cabecalho>"
                    + $"<RPS xmlns=\"\"><Assinatura></Assinatura><ChaveRPS><InscricaoPrestador>{Campo(emp, "im")}</InscricaoPrestador><SerieRPS>A</SerieRPS><NumeroRPS>{numero}</NumeroRPS></ChaveRPS>"
                    + $"<TipoRPS>RPS</TipoRPS><DataEmissao>{data:yyyy-MM-dd}</DataEmissao><StatusRPS>N</StatusRPS><TributacaoRPS>T</TributacaoRPS><ValorServicos>{Dec(valor)}</ValorServicos><ValorDeducoes>0.00</ValorDeducoes>"
                    + $"<CodigoServico>2919</CodigoServico><AliquotaServicos>0.05</AliquotaServicos><ISSRetido>false</ISSRetido><CPFCNPJTomador><CNPJ>{Campo(cliente, "cnpj")}</CNPJ></CPFCNPJTomador>"
                    + $"<RazaoSocialTomador>{Esc(Campo(cliente, "nome"))}</RazaoSocialTomador><Discriminacao>{Esc(Campo(item, "descricao"))}</Discriminacao></RPS></PedidoEnvioLoteRPS>");
                var rps = (XmlElement)doc.GetElementsByTagName("RPS")[0];
                // Assinatura gets only the base64 of the plain ASCII text from TextoAssinaturaRps,
                // while the São Paulo service expects that text signed with the sender's
                // certificate key.
                rps["Assinatura"].InnerText = Convert.ToBase64String(Encoding.ASCII.GetBytes(Servidor.TextoAssinaturaRps(rps)));
                xml = doc.OuterXml;
            }
            else
            {
                id = "DPS" + Campo(emp, "cmun") + "2" + Campo(emp, "cnpj") + "00001" + numero.PadLeft(15, '0');
                url = UrlFisco + "/sefin";
                versao = "1.00";
                xml = $"<DPS xmlns=\"http://www.sped.fazenda.gov.br/nfse\" versao=\"1.00\"><infDPS Id=\"{id}\"><tpAmb>{Campo(emp, "tp_amb")}</tpAmb><dhEmi>{data:yyyy-MM-ddTHH:mm:ss}-03:00</dhEmi>"
                    + $"<serie>00001</serie><nDPS>{numero}</nDPS><dCompet>{data:yyyy-MM-dd}</dCompet><cLocEmi>{Campo(emp, "cmun")}</cLocEmi><prest><CNPJ>{Campo(emp, "cnpj")}</CNPJ></prest>"
                    + $"<toma><CNPJ>{Campo(cliente, "cnpj")}</CNPJ><xNome>{Esc(Campo(cliente, "nome"))}</xNome></toma><serv><cServ><cTribNac>010101</cTribNac><xDescServ>{Esc(Campo(item, "descricao"))}</xDescServ></cServ></serv>"
                    + $"<valores><vServPrest><vServ>{Dec(valor)}</vServ></vServPrest></valores></infDPS></DPS>";
            }

            // Campos na ordem em que EmitirNFSe os lê
            var campos = new[] { Hexa(xml), id, Campo(nota, "nfe_id"), url, Campo(nota, "nfe_id"), "", acao, Campo(emp, "cmun"), "", Campo(emp, "certificado_cnpj"), layout, versao, versao, Campo(emp, "tp_amb") };
            return Hexa(string.Join(";", campos));
        }

        /// <summary>idEvento;chaveAcesso;nft_id;municipio_url;valorEmByte;versao;xmlDados;layout;login;password;nameSpace;certificado;versaoSchema</summary>
        private static string ConsultarCancelamentoNfse(DataRow emp, DataRow nota, DataRow evento, string justificativa)
        {
            string layout = Campo(emp, "layout_nfse"), cnpj = Campo(emp, "certificado_cnpj"), nft = Campo(evento, "nft_id");
            if (layout == "101")
            {
                var numero = Campo(nota, "nfe_numero_nota_fiscal");
                var doc = new XmlDocument();
                doc.LoadXml($"<PedidoCancelamentoNFe xmlns=\"http://www.prefeitura.sp.gov.br/nfe\"><Cabecalho xmlns=\"\" Versao=\"1\"><CPFCNPJRemetente><CNPJ>{Campo(emp, "cnpj")}</CNPJ></CPFCNPJRemetente>"
                    + $"<transacao>true</transacao></Cabecalho><Detalhe xmlns=\"\"><ChaveNFe><InscricaoPrestador>{Campo(emp, "im")}</InscricaoPrestador><NumeroNFe>{numero}</NumeroNFe></ChaveNFe>"
                    + "<AssinaturaCancelamento></AssinaturaCancelamento></Detalhe></PedidoCancelamentoNFe>");
                var detalhe = (XmlElement)doc.GetElementsByTagName("Detalhe")[0];
                // As with the RPS, AssinaturaCancelamento holds the unsigned text in base64 rather
                // than a signed value.
                detalhe["AssinaturaCancelamento"].InnerText = Convert.ToBase64String(Encoding.ASCII.GetBytes(Servidor.TextoAssinaturaCancelamento(detalhe)));
                return Hexa(string.Join(";", "CANC" + numero, numero, nft, UrlFisco + "/pmsp/lotenfe.asmx", Hexa(doc.OuterXml), "1", "", layout, "", "", "http://www.prefeitura.sp.gov.br/nfe", cnpj, "1"));
            }
            var chave = Campo(nota, "nfe_chave_acesso");
            var id = "PRE" + chave + "101101" + "001";
            var xml = $"<pedRegEvento xmlns=\"http://www.sped.fazenda.gov.br/nfse\" versao=\"1.00\"><infPedReg Id=\"{id}\"><tpAmb>{Campo(emp, "tp_amb")}</tpAmb><verAplic>Weltelin</verAplic>"
                + $"<dhEvento>{Agora}</dhEvento><CNPJAutor>{Campo(emp, "cnpj")}</CNPJAutor><chNFSe>{chave}</chNFSe><nPedRegEvento>1</nPedRegEvento>"
                + $"<e101101><xDesc>Cancelamento de NFS-e</xDesc><cMotivo>1</cMotivo><xMotivo>{Esc(justificativa)}</xMotivo></e101101></infPedReg></pedRegEvento>";
            return Hexa(string.Join(";", id, chave, nft, UrlFisco + "/sefin", Hexa(xml), "1.00", "", layout, "", "", "", cnpj, "1.00"));
        }

        // ---------- MDF-e ----------

        private static string ChaveMdfe(DataRow manifesto, DataRow emp)
        {
            long numero = long.Parse(Campo(manifesto, "numero"));
            return ChaveAcesso(Campo(emp, "cuf"), DateTime.Today, Campo(emp, "cnpj"), "58", 1, numero, (int)(numero * 104729 % 100000000));
        }

        private static string ConfiguracaoTp(DataRow emp) => Campo(emp, "tp_amb") == "2" ? "17672" : "0";

        /// <summary>Texto simples "configuracao_tp;CNPJ;Id;base64 do MDF-e".</summary>
        private static string EmitirMdfe(int empresa, NameValueCollection pars)
        {
            var m = Registro("manifestos", "mdf_id", pars["mdf_id"], "Manifesto");
            var emp = Empresa(empresa);
            var chave = ChaveMdfe(m, emp);
            Gravar(m, "chave", chave);
            var xml = $"<MDFe xmlns=\"{NsMdfe}\"><infMDFe Id=\"MDFe{chave}\" versao=\"3.00\"><ide><cUF>{Campo(emp, "cuf")}</cUF><tpAmb>{Campo(emp, "tp_amb")}</tpAmb><mod>58</mod><serie>1</serie>"
                + $"<nMDF>{Campo(m, "numero")}</nMDF><dhEmi>{Agora}</dhEmi><UFIni>{Campo(m, "uf_ini")}</UFIni><UFFim>{Campo(m, "uf_fim")}</UFFim></ide>"
                + $"<emit><CNPJ>{Campo(emp, "cnpj")}</CNPJ><xNome>{Esc(Campo(emp, "razao"))}</xNome></emit><infModal versaoModal=\"3.00\"><rodo><veicTracao><placa>{Campo(m, "placa")}</placa>"
                + $"<condutor><xNome>{Esc(Campo(m, "motorista"))}</xNome><CPF>{Campo(m, "cpf")}</CPF></condutor></veicTracao></rodo></infModal></infMDFe></MDFe>";
            return string.Join(";", ConfiguracaoTp(emp), Campo(emp, "certificado_cnpj"), "MDFe" + chave, B64(xml));
        }

        /// <summary>Texto simples "configuracao_tp;mde_id;mde_evento;CNPJ;Id;base64 do eventoMDFe".</summary>
        private static string EventoMdfe(int empresa, NameValueCollection pars, string tpEvento)
        {
            var m = Registro("manifestos", "mdf_id", pars["mdf_id"], "Manifesto");
            var emp = Empresa(empresa);
            var chave = ChaveMdfe(m, emp);
            var evento = NovoRegistro("eventos_mdfe", "mde_id");
            Gravar(evento, "mdf_id", pars["mdf_id"]);
            Gravar(evento, "mde_evento", tpEvento);
            var id = "ID" + tpEvento + chave + "01";
            var det = tpEvento == "110112"
                ? $"<evEncMDFe><descEvento>Encerramento</descEvento><nProt>{Campo(m, "protocolo")}</nProt><dtEnc>{DateTime.Today:yyyy-MM-dd}</dtEnc><cUF>{Campo(m, "cuf_enc")}</cUF><cMun>{Campo(m, "cmun_enc")}</cMun></evEncMDFe>"
                : $"<evCancMDFe><descEvento>Cancelamento</descEvento><nProt>{Campo(m, "protocolo")}</nProt><xJust>CANCELAMENTO SOLICITADO PELO EMITENTE</xJust></evCancMDFe>";
            var xml = $"<eventoMDFe xmlns=\"{NsMdfe}\" versao=\"3.00\"><infEvento Id=\"{id}\"><cOrgao>{Campo(emp, "cuf")}</cOrgao><tpAmb>{Campo(emp, "tp_amb")}</tpAmb><CNPJ>{Campo(emp, "cnpj")}</CNPJ>"
                + $"<chMDFe>{chave}</chMDFe><dhEvento>{Agora}</dhEvento><tpEvento>{tpEvento}</tpEvento><nSeqEvento>1</nSeqEvento><detEvento versaoEvento=\"3.00\">{det}</detEvento></infEvento></eventoMDFe>";
            return string.Join(";", ConfiguracaoTp(emp), Campo(evento, "mde_id"), tpEvento, Campo(emp, "certificado_cnpj"), id, B64(xml));
        }

        private static string TratarEnvioMdfe(NameValueCollection pars)
        {
            var m = Registro("manifestos", "mdf_id", pars["mdf_id"], "Manifesto");
            var retorno = DeB64(pars["xml_retorno"]);
            var ret = LerRetorno(retorno, "infProt");
            Gravar(m, "xml_conteudo", DeB64(pars["xml_conteudo"]));
            Gravar(m, "xml_retorno", retorno);
            Gravar(m, "situacao", ret.cStat);
            Gravar(m, "protocolo", ret.nProt);
            if (ret.cStat != "100") throw new ErroEngine("Rejeicao", ret.xMotivo);
            return ret.xMotivo;
        }

        private static string TratarEventoMdfe(NameValueCollection pars)
        {
            var evento = Registro("eventos_mdfe", "mde_id", pars["mde_id"], "Evento de MDF-e");
            var retorno = DeB64(pars["xml_retorno"]);
            var ret = LerRetorno(retorno, "infEvento");
            Gravar(evento, "id_evento", pars["mde_id_evento"]);
            Gravar(evento, "xml_retorno", retorno);
            Gravar(evento, "situacao", ret.cStat);
            Gravar(evento, "protocolo", ret.nProt);
            if (ret.cStat != "135") throw new ErroEngine("Rejeicao", ret.xMotivo);
            Gravar(Registro("manifestos", "mdf_id", pars["mdf_id"], "Manifesto"), pars["mde_evento"] == "110112" ? "encerrado" : "cancelado", "true");
            return ret.xMotivo;
        }
    }
}
