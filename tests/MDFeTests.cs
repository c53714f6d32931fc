/*
 * Runs MDF-e emission, closing and cancellation through the Starter and checks what they wrote to
 * the Engine's manifestos table. Each test uses its own mdf_id, so one test's results do not feed
 * another.
 */
using System.Threading.Tasks;
using Xunit;

namespace Weltelin.Erp.Nfe.Starter.Tests
{
    [Collection("Starter")]
    public class MDFeTests
    {
        [Fact]
        public async Task EmitirEEncerrarMDFe_GravamOsProtocolosNoERP()
        {
            Assert.Equal("Autorizado o uso do MDF-e", await Ambiente.Operacao("EmitirMDFe", "empresa=1&mdf_id=1"));
            var manifesto = Ambiente.Registro("manifestos", "mdf_id", 1);
            // Emission writes status 100 and a non-empty protocol back to the manifest.
            Assert.Equal("100", manifesto["situacao"]);
            Assert.NotEmpty(manifesto["protocolo"].ToString());

            Assert.Equal("OK", await Ambiente.Operacao("EncerrarMDFe", "empresa=1&mdf_id=1"));
            Assert.Equal("true", Ambiente.Registro("manifestos", "mdf_id", 1)["encerrado"]);
        }

        [Fact]
        public async Task CancelarMDFe_GravaOProtocoloNoERP()
        {
            Assert.Equal("Autorizado o uso do MDF-e", await Ambiente.Operacao("EmitirMDFe", "empresa=1&mdf_id=3"));

            Assert.Equal("OK", await Ambiente.Operacao("CancelarMDFe", "empresa=1&mdf_id=3"));
            Assert.Equal("true", Ambiente.Registro("manifestos", "mdf_id", 3)["cancelado"]);
        }

        [Fact]
        public async Task EventoDeMDFeNuncaAutorizado_Rejeitado()
        {
            // Manifest 2 is never emitted, so closing it is rejected by the fiscal service.
            Assert.Equal("ERRO: Rejeicao: MDF-e nao consta na base de dados da SEFAZ", await Ambiente.Operacao("EncerrarMDFe", "empresa=1&mdf_id=2"));
        }
    }
}
