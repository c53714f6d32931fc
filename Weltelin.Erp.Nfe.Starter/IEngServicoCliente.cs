/*
 * Engine client contract: AbrirSessao takes URL and credentials; Execute runs a service for a
 * company and session.
 */
using System.Collections.Specialized;

namespace Weltelin.ERP.NFE.Starter
{
    public interface IEngServicoCliente
    {
        EngServicoRetorno AbrirSessao(string Url, string Usuario, string Senha);

        EngServicoRetorno Execute(string Url, string Servico, int Empresa, string SessionID, NameValueCollection Parametros);
    }
}
