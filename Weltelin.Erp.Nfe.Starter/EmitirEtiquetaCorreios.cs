/*
 * Opens the EtiquetaCorreios form as a modal dialog on the main form's UI thread, filling it with
 * the sale, URL, session and company from the request. The reply is UTF-8 "OK" once the dialog
 * closes, or "ERRO: " plus the innermost exception message.
 */
using System;
using System.Collections.Specialized;
using System.Text;
using System.Windows.Forms;

namespace Weltelin.ERP.NFE.Starter
{
    internal class EmitirEtiquetaCorreios : IOperacaoWeltelinRest
    {
        public byte[] Executar(string UrlWeltelin, NameValueCollection Pars)
        {
            string retornoOperacao = "OK";
            try
            {
                // Recupera os parâmetros passados pelo ERP
                string usuario = Pars["usuario"];
                string eng_session_id = Pars["eng_session_id"];
                // A missing empresa becomes 0; text that is not numeric throws into the catch.
                int empresa = Convert.ToInt32(Pars["empresa"]);

                // Abre a tela de emissão de etiquetas dos correios
                Form formPrincipal = Program.FormPrincipal;
                // Invoke blocks until ShowDialog returns, so the reply is sent only after the user
                // closes the form. Exceptions thrown inside the delegate come back through Invoke.
                formPrincipal.Invoke(new Action(() =>
                {
                    EtiquetaCorreios frm = new EtiquetaCorreios();
                    // vda_id is parsed inside the delegate, so a bad value fails on the UI thread
                    // and reaches the catch through Invoke.
                    frm.Venda = Convert.ToInt32(Pars["vda_id"]);
                    frm.UrlWeltelin = UrlWeltelin;
                    frm.EngSessionId = eng_session_id;
                    frm.Empresa = empresa;
                    frm.TopMost = true;
                    frm.ShowInTaskbar = true;
                    frm.ShowDialog();

                }));
            }
            catch (Exception ex)
            {
                // Walks down at most five levels of InnerException so the deepest message is
                // returned.
                if (ex.InnerException != null) ex = ex.InnerException;
                if (ex.InnerException != null) ex = ex.InnerException;
                if (ex.InnerException != null) ex = ex.InnerException;
                if (ex.InnerException != null) ex = ex.InnerException;
                if (ex.InnerException != null) ex = ex.InnerException;

                retornoOperacao = ex.Message;
                Serilog.Log.Error(ex, "Erro EmitirEtiquetaCorreios: {0}", retornoOperacao);
                return Encoding.UTF8.GetBytes("ERRO: " + retornoOperacao);
            }
            // Retorna com OK
            return Encoding.UTF8.GetBytes(retornoOperacao);
        }

    }
}
