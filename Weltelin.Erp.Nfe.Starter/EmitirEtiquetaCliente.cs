/*
 * Handles a request to print customer labels. It reads the session, company and customer address
 * id from the request, opens the EtiquetaCliente preview modally on the main form's thread, and
 * answers in UTF-8 with "OK" once the form closes, or with "ERRO: " plus the error message.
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
    class EmitirEtiquetaCliente : IOperacaoWeltelinRest
    {
        public byte[] Executar(string UrlWeltelin, NameValueCollection Pars)
        {
            string emitir = "OK";

            try
            {
                string usuario = Pars["usuario"];
                string eng_session_id = Pars["eng_session_id"];
                // Convert.ToInt32 turns a missing parameter into 0 but throws FormatException on
                // non-numeric text, which the catch turns into an "ERRO: " reply.
                int empresa = Convert.ToInt32(Pars["empresa"]);

                var form = Program.FormPrincipal;

                // Invoke runs the lambda on the thread that owns the main form and blocks until it
                // returns, so the reply comes only after the dialog is closed.
                form.Invoke(new Action(() =>
                {
                    EtiquetaCliente etiquetaCliente = new EtiquetaCliente();
                    etiquetaCliente.Endereco = Convert.ToInt32(Pars["cle_id"]);
                    etiquetaCliente.UrlWeltelin = UrlWeltelin;
                    etiquetaCliente.EngSessionId = eng_session_id;
                    etiquetaCliente.Empresa = empresa;
                    etiquetaCliente.TopMost = true;
                    etiquetaCliente.ShowInTaskbar = true;
                    etiquetaCliente.ShowDialog();
                }));
            }
            catch (Exception ex)
            {
                // Up to five levels of InnerException are unwrapped before the message is logged
                // and returned.
                if (ex.InnerException != null) ex = ex.InnerException;
                if (ex.InnerException != null) ex = ex.InnerException;
                if (ex.InnerException != null) ex = ex.InnerException;
                if (ex.InnerException != null) ex = ex.InnerException;
                if (ex.InnerException != null) ex = ex.InnerException;
                emitir = ex.Message;
                Log.Error(ex, "Erro EmitirEtiquetaCliente: {0}", emitir);
                return System.Text.Encoding.UTF8.GetBytes("ERRO: " + emitir);
            }
            return System.Text.Encoding.UTF8.GetBytes(emitir);
        }
    }
}
