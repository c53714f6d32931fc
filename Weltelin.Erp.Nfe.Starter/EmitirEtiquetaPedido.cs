/*
 * Handles a request to print order labels with the same flow as the customer labels. The vda_id
 * parameter selects the sale, EtiquetaPedido is shown modally through Invoke on the main form's
 * thread, and the reply is "OK" after it closes, or "ERRO: " plus the deepest inner exception
 * message.
 */
using Weltelin.ERP.NFE.Starter;
using Serilog;
using System;
using System.Collections.Specialized;
using System.Data;
using System.Drawing.Printing;
using System.Windows.Forms;

namespace Weltelin.ERP.NFE.Starter
{
    class EmitirEtiquetaPedido : IOperacaoWeltelinRest
    {
        public byte[] Executar(string UrlWeltelin, NameValueCollection Pars)
        {
            string emitir = "OK";

            try
            {
                string usuario = Pars["usuario"];
                string eng_session_id = Pars["eng_session_id"];
                int empresa = Convert.ToInt32(Pars["empresa"]);

                var form = Program.FormPrincipal;

                // Invoke blocks this thread until ShowDialog returns, so the request is answered
                // only after the dialog closes.
                form.Invoke(new Action(() =>
                {
                    EtiquetaPedido etiquetaPedido = new EtiquetaPedido();
                    etiquetaPedido.Venda = Convert.ToInt32(Pars["vda_id"]);
                    etiquetaPedido.UrlWeltelin = UrlWeltelin;
                    etiquetaPedido.EngSessionId = eng_session_id;
                    etiquetaPedido.Empresa = empresa;
                    etiquetaPedido.ShowInTaskbar = true;
                    etiquetaPedido.TopMost = true;
                    etiquetaPedido.ShowDialog();
                }));
            }
            catch (Exception ex)
            {
                while (ex.InnerException != null) ex = ex.InnerException;
                // By here ex is the innermost exception, because the loop follows InnerException
                // until it is null.
                emitir = ex.Message;
                Log.Error(ex, "Erro EmitirEtiquetaPedido: {0}", emitir);
                return System.Text.Encoding.UTF8.GetBytes("ERRO: " + emitir);
            }
            return System.Text.Encoding.UTF8.GetBytes(emitir);
        }
    }
}
