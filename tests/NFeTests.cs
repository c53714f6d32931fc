/*
 * Emits, cancels and corrects NF-e and NFC-e through the Starter and checks the notas and eventos
 * rows in the Engine. Several tests use vda_id 1, so EmitirNFe for venda 1 can run more than once
 * in a run. The first test checks that a repeated emission ends with the same protocol.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace Weltelin.Erp.Nfe.Starter.Tests
{
    [Collection("Starter")]
    public class NFeTests
    {
        [Fact]
        public async Task EmitirNFe_AutorizaEGravaNfeProc_ESegundaEmissaoSegueODuplicidade()
        {
            // Authorization stores the nfeProc, and its nProt must equal the protocol column.
            Assert.Equal("Autorizado o uso da NF-e", await Ambiente.Operacao("EmitirNFe", "empresa=1&vda_id=1"));
            var nota = Ambiente.Nota(1, "55");
            var protocolo = nota["nfe_protocolo"].ToString();
            Assert.Equal("100", nota["nfe_situacao"]);
            Assert.NotEmpty(protocolo);
            Assert.Contains("<nfeProc", nota["nfe_xml"].ToString());
            Assert.Contains("<nProt>" + protocolo + "</nProt>", nota["nfe_xml"].ToString());

            // A SEFAZ responde 204 com o recibo; o Starter consulta o recibo e termina autorizado com o mesmo protocolo
            Assert.Equal("Autorizado o uso da NF-e", await Ambiente.Operacao("EmitirNFe", "empresa=1&vda_id=1"));
            // The second emission must keep the protocol of the first.
            Assert.Equal(protocolo, Ambiente.Nota(1, "55")["nfe_protocolo"]);
        }

        [Fact]
        public async Task EmitirNFCe_Autoriza()
        {
            // NFC-e uses model 65 and is stored in its own notas row.
            Assert.Equal("Autorizado o uso da NF-e", await Ambiente.Operacao("EmitirNFCe", "empresa=1&vda_id=2"));
            var nota = Ambiente.Nota(2, "65");
            Assert.Equal("100", nota["nfe_situacao"]);
            Assert.Contains("<mod>65</mod>", nota["nfe_xml"].ToString());
        }

        [Fact]
        public async Task CancelarNFe_RegistraOEventoEGravaNoERP()
        {
            Assert.Equal("Autorizado o uso da NF-e", await Ambiente.Operacao("EmitirNFe", "empresa=1&vda_id=6"));
            var nfe_id = Ambiente.Nota(6, "55")["nfe_id"];
            // Justificativa curta: a SEFAZ rejeita o lote, sem infEvento
            Assert.Equal("ERRO: Rejeicao: Falha no schema XML", await Ambiente.Operacao("CancelarNFe", "empresa=1&nfe_id=" + nfe_id + "&nfe_justificativa=Erro"));

            // The accented justification is sent percent-encoded.
            var resposta = await Ambiente.Operacao("CancelarNFe", "empresa=1&nfe_id=" + nfe_id + "&nfe_justificativa=" + Uri.EscapeDataString("Emissão com preço errado"));

            Assert.Equal("Cancelamento de NF-e homologado", resposta);
            var nota = Ambiente.Nota(6, "55");
            Assert.Equal("true", nota["cancelada"]);
            // The stored reason has the accents removed: "Emissão com preço errado" is saved as
            // "Emissao com preco errado".
            Assert.Equal("Emissao com preco errado", nota["nfe_motivo_cancelamento"]);
            // xmlcanc holds base64 of UTF-8 XML; the decoded procEventoNFe must carry cStat 135
            // and the NF-e's protocol.
            var proc = Encoding.UTF8.GetString(Convert.FromBase64String(nota["xmlcanc"].ToString()));
            Assert.Contains("<procEventoNFe", proc);
            Assert.Contains("<cStat>135</cStat>", proc);
            Assert.Contains("<nProt>" + nota["nfe_protocolo"] + "</nProt>", proc);
        }

        [Fact]
        public async Task EmitirEventoNfe_RegistraACartaDeCorrecao()
        {
            // The answer is ignored; the call only makes sure NF-e 1 is authorized before the
            // event, whichever test ran first.
            await Ambiente.Operacao("EmitirNFe", "empresa=1&vda_id=1");

            Assert.Equal("Evento registrado e vinculado a NF-e", await Ambiente.Operacao("EmitirEventoNfe", "empresa=1&nft_id=1"));
            // The event row is found by nft_id, and its XML must hold the correction text and a
            // signature.
            var evento = Ambiente.Registro("eventos", "nft_id", 1);
            Assert.NotEmpty(evento["protocolo"].ToString());
            Assert.Contains("<xCorrecao>", evento["xml_conteudo"].ToString());
            Assert.Contains("<SignatureValue", evento["xml_conteudo"].ToString());

            // Sending the same event again is rejected as a duplicate.
            Assert.Equal("ERRO: Rejeicao: Duplicidade de Evento", await Ambiente.Operacao("EmitirEventoNfe", "empresa=1&nft_id=1"));
            // Correção curta: a SEFAZ rejeita o lote, sem infEvento
            Assert.Equal("ERRO: Rejeicao: Falha no schema XML", await Ambiente.Operacao("EmitirEventoNfe", "empresa=1&nft_id=2"));
        }

        [Fact]
        public async Task EmitirNFe_ERPSemOCampoUtilizarTLS_Autoriza()
        {
            // Per the test name, empresa 10's record lacks the UtilizarTLS field, and emission
            // must still be authorized.
            Assert.Equal("Autorizado o uso da NF-e", await Ambiente.Operacao("EmitirNFe", "empresa=10&vda_id=2"));
        }

        [Theory]
        [InlineData("empresa=1&vda_id=99", "ERRO: Venda 99 não encontrado(a)")]
        [InlineData("empresa=3&vda_id=4", "ERRO: Certificado não encontrado ou expirado para o CNPJ 99888777000166")]
        [InlineData("empresa=4&vda_id=5", "ERRO: Rejeicao: CNPJ-Base do Emitente difere do CNPJ-Base do Certificado Digital")]
        public async Task EmitirNFe_Erros(string parametros, string esperado)
        {
            // Each case fails at a different stage: a missing venda, no valid certificate for the
            // issuer's CNPJ, and a rejection because the certificate's CNPJ base differs from the
            // issuer's.
            Assert.Equal(esperado, await Ambiente.Operacao("EmitirNFe", parametros));
        }
    }
}
