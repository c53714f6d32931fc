/*
 * Prints a designed label for the listener. It builds an EtiquetaDesenhada from the session,
 * company and key parameters and prints it on the impressora printer. It replies in UTF-8 with
 * "OK", or with "ERRO: " and the innermost exception message, which is also logged.
 */
using Weltelin.ERP.NFE.Starter;
using Serilog;
using System;
using System.Collections.Specialized;

namespace Weltelin.ERP.NFE.Starter
{
    class ImprimirEtiquetaDesenhada : IOperacaoWeltelinRest
    {
        public byte[] Executar(string UrlWeltelin, NameValueCollection Pars)
        {
            string emitir = "OK";

            try
            {
                string eng_session_id = Pars["eng_session_id"];
                // A missing empresa gives 0, since Convert.ToInt32 of a null string returns 0.
                int empresa = Convert.ToInt32(Pars["empresa"]);

                EtiquetaDesenhada etiqueta = new EtiquetaDesenhada(UrlWeltelin, empresa, eng_session_id, Pars["fonte"], Pars["chave_campo"], Pars["chave_id"]);
                etiqueta.Imprimir(Pars["impressora"]);
            }
            catch (Exception ex)
            {
                while (ex.InnerException != null) ex = ex.InnerException;
                emitir = ex.Message;
                Log.Error(ex, "Erro ImprimirEtiquetaDesenhada: {0}", emitir);
                return System.Text.Encoding.UTF8.GetBytes("ERRO: " + emitir);
            }
            return System.Text.Encoding.UTF8.GetBytes(emitir);
        }
    }
}
