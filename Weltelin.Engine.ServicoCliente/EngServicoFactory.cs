/*
 * Every call returns a new HTTP-based client.
 */
namespace Weltelin.Engine.ServicoCliente
{
    public class EngServicoFactory
    {
        public static IEngServicoCliente Create()
        {
            return new EngServicoClienteHttp();
        }
    }
}
