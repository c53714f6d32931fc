namespace Weltelin.ERP.NFE.Starter
{
    public class EngServicoFactory
    {
        /// <summary>
        /// Cria Cliente do Engine que será usado
        /// </summary>
        public static IEngServicoCliente Create()
        {
            // Each call returns a new HTTP-based engine client.
            return new EngServicoClienteHttp();
        }

    }
}
