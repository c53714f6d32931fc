using System.Collections.Specialized;

namespace Weltelin.ERP.NFE.Starter
{
    /// <summary>
    /// Operação que o ERP chama pelo listener local: recebe os parâmetros da requisição e devolve a resposta.
    /// </summary>
    public interface IOperacaoWeltelinRest
    {
        /// <summary>
        /// The bytes go back to the ERP as UTF-8 text. Errors start with "ERRO: ".
        /// </summary>
        byte[] Executar(string UrlWeltelin, NameValueCollection Pars);
    }
}
