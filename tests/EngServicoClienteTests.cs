/*
 * Exercises two Engine clients against the Engine that the Ambiente fixture starts at UrlEngine:
 * the client from the Starter's EngServicoFactory and the client from
 * Weltelin.Engine.ServicoCliente. Each test opens a session and checks that a wrong password is
 * refused. It then runs ErpCliente;Etiqueta with a cle_id and reads the name from the first row of
 * the first returned table.
 */
using System.Collections.Specialized;
using Xunit;

namespace Weltelin.Erp.Nfe.Starter.Tests
{
    [Collection("Starter")]
    public class EngServicoClienteTests
    {
        [Fact]
        public void ClienteDoStarter_AbreSessaoEExecutaServico()
        {
            var cliente = Weltelin.ERP.NFE.Starter.EngServicoFactory.Create();

            // A wrong password must come back as a result with Sucesso false, not as an exception.
            Assert.False(cliente.AbrirSessao(Ambiente.UrlEngine, "admin", "errada").Sucesso);
            var sessao = cliente.AbrirSessao(Ambiente.UrlEngine, "admin", "weltelin");
            Assert.True(sessao.Sucesso);

            var pars = new NameValueCollection { ["cle_id"] = "2" };
            var retorno = cliente.Execute(Ambiente.UrlEngine, "ErpCliente;Etiqueta", 1, sessao.SessionID, pars);
            Assert.True(retorno.Sucesso, retorno.MensagemRetorno);
            Assert.Equal("PADARIA SAO JORGE ME", retorno.DataSetAssociado.Tables[0].Rows[0]["nome"]);

            // Uses the same parameters with an unknown session ID, so the session is the only
            // difference that makes the call fail.
            var semSessao = cliente.Execute(Ambiente.UrlEngine, "ErpCliente;Etiqueta", 1, "inexistente", pars);
            Assert.False(semSessao.Sucesso);
        }

        [Fact]
        public void ClienteDoServicoCliente_AbreSessaoEExecutaServico()
        {
            var cliente = Weltelin.Engine.ServicoCliente.EngServicoFactory.Create();

            var recusada = cliente.AbrirSessao(Ambiente.UrlEngine, "admin", "errada");
            Assert.False(recusada.Sucesso);
            Assert.Equal("Usuário ou senha inválidos", recusada.MensagemRetorno);
            var sessao = cliente.AbrirSessao(Ambiente.UrlEngine, "admin", "weltelin");
            Assert.True(sessao.Sucesso);
            // A second user whose password holds characters that are special in URLs and form
            // bodies must also get a session.
            Assert.True(cliente.AbrirSessao(Ambiente.UrlEngine, "fiscal", "Nfe+2026&50%").Sucesso);

            var retorno = cliente.Execute(Ambiente.UrlEngine, "ErpCliente;Etiqueta", 1, sessao.SessionID, new NameValueCollection { ["cle_id"] = "1" });
            Assert.True(retorno.Sucesso, retorno.MensagemRetorno);
            Assert.Equal("MERCADO BOA VISTA LTDA", retorno.DataSetAssociado.Tables[0].Rows[0]["nome"]);

            // An unknown service name must give Sucesso false.
            var desconhecido = cliente.Execute(Ambiente.UrlEngine, "ErpNada;Nada", 1, sessao.SessionID, new NameValueCollection());
            Assert.False(desconhecido.Sucesso);
        }
    }
}
