/*
 * Emits and cancels NFS-e through the Starter for two companies, the national service for empresa
 * 1 and São Paulo's city service for empresa 2, as the test names state. Each test then checks the
 * Engine's notas row for model NFSe. The theory checks the error answers for companies whose
 * emission is refused.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace Weltelin.Erp.Nfe.Starter.Tests
{
    [Collection("Starter")]
    public class NFSeTests
    {
        [Fact]
        public async Task EmitirECancelarNFSe_SefinNacional()
        {
            Assert.Equal("Autorizado o uso da NF-e/NFS-e", await Ambiente.Operacao("EmitirNFSe", "empresa=1&vda_id=6"));
            var nota = Ambiente.Nota(6, "NFSe");
            Assert.Equal("100", nota["nfe_situacao"]);
            // The national access key is 50 characters long, and its protocol starts with DPS.
            Assert.Equal(50, nota["nfe_chave_acesso"].ToString().Length);
            Assert.StartsWith("DPS", nota["nfe_protocolo"].ToString());
            Assert.NotEqual("0", nota["nfe_numero_nota_fiscal"]);
            // The stored DANFE image is base64; once decoded it must begin with the PDF header.
            Assert.StartsWith("%PDF", Encoding.ASCII.GetString(Convert.FromBase64String(nota["nfe_imagem_danfe"].ToString())));

            // Spaces in the justification are sent as %20 in the query string.
            Assert.Equal("Cancelamento de NFS-e registrado", await Ambiente.Operacao("CancelarNFSe", "empresa=1&nfe_id=" + nota["nfe_id"] + "&nfe_justificativa=Servico%20nao%20prestado"));
            nota = Ambiente.Nota(6, "NFSe");
            Assert.Equal("true", nota["cancelada"]);
            // The stored cancellation XML must reference the access key that emission saved.
            Assert.Contains("<chNFSe>" + nota["nfe_chave_acesso"] + "</chNFSe>", nota["xmlcanc"].ToString());
            Assert.StartsWith("EVT", nota["nfe_id_evento"].ToString());
            Assert.NotEmpty(nota["imagem_danfe"].ToString());
        }

        [Fact]
        public async Task EmitirECancelarNFSe_PrefeituraDeSaoPaulo()
        {
            Assert.StartsWith("Autorizado o uso da NFS-E", await Ambiente.Operacao("EmitirNFSe", "empresa=2&vda_id=3"));
            var nota = Ambiente.Nota(3, "NFSe");
            Assert.Equal("100", nota["nfe_situacao"]);
            Assert.NotEqual("0", nota["nfe_numero_nota_fiscal"]);
            // For São Paulo the protocol is 8 characters long, and the cancellation stores a
            // procEventoNFe document that holds Sucesso true.
            Assert.Equal(8, nota["nfe_protocolo"].ToString().Length);

            Assert.Equal("Cancelamento de NFS-e registrado", await Ambiente.Operacao("CancelarNFSe", "empresa=2&nfe_id=" + nota["nfe_id"] + "&nfe_justificativa=Servico%20nao%20prestado"));
            nota = Ambiente.Nota(3, "NFSe");
            Assert.Equal("true", nota["cancelada"]);
            Assert.StartsWith("<procEventoNFe", nota["xmlcanc"].ToString());
            Assert.Contains("<Sucesso>true</Sucesso>", nota["xmlcanc"].ToString());
        }

        [Theory]
        [InlineData("empresa=4&vda_id=5", "ERRO: Layout 102 não suportado")]
        [InlineData("empresa=5&vda_id=7", "ERRO: CNPJ do remetente nao autorizado pelo certificado digital")]
        public async Task EmitirNFSe_Erros(string parametros, string esperado)
        {
            // TrimEnd drops trailing whitespace from the answer before the comparison.
            Assert.Equal(esperado, (await Ambiente.Operacao("EmitirNFSe", parametros)).TrimEnd());
        }
    }
}
