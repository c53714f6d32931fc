using Xunit;

namespace Weltelin.Erp.Nfe.Starter.Tests
{
    [Collection("Starter")]
    public class ProgramTests
    {
        [Fact]
        public async System.Threading.Tasks.Task RotaDesconhecidaResponde_ERRO()
        {
            var resposta = await Ambiente.Chamar("NaoExiste?empresa=1");
            Assert.StartsWith("ERRO: ", resposta);
            Assert.Contains("NaoExiste", resposta);
        }
    }
}
