/*
 * Calls a remote engine service over HTTP. AbrirSessao posts a user name and password and returns
 * the session identifier from the reply. Execute posts a service name, a company number, that
 * session identifier and a hex-encoded parameter set. Both normalize the URL, send a form-encoded
 * POST and pass the XML reply to ObterDoXML, which builds an EngServicoRetorno and derives Sucesso
 * from its Codigo. Each call makes up to ten attempts, and AbrirSessao must run first to get the
 * SessionID that Execute needs.
 */
using log4net;
using System;
using System.Data;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Serialization;

namespace Weltelin.Engine.ServicoCliente
{
    public class EngServicoClienteHttp : IEngServicoCliente
    {
        private ILog logger = LogManager.GetLogger(typeof(EngServicoClienteHttp));

        public EngServicoClienteHttp()
        {
            // This setting is process-wide, so it limits every HttpWebRequest in the application
            // domain to TLS 1.2, not just this client's requests.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        }

        public EngServicoRetorno AbrirSessao(string Url, string Usuario, string Senha)
        {
            var objEngRetorno = new EngServicoRetorno();

            // A parsed reply breaks out of the loop. Any exception, including a malformed XML
            // reply, is logged and followed by a 5 s pause and another attempt, so an unreachable
            // server blocks the caller for at least 50 s. A reply whose Codigo is not SemErro is
            // not an exception, so it is returned without a retry.
            for (int i = 0; i < 10; i++)
            {
                logger.DebugFormat("Iniciando Solicitação Nr {0} {1} {2}", i, Url, Usuario);

                try
                {
                    Url = Url.ToLower().Replace("/home", "/EngServicoXml").Replace("/wservice.aspx", "/EngServicoXml");

                    if (Url.EndsWith("/"))
                        Url += "EngServicoXml";

                    var strPost = new StringBuilder();
                    strPost.Append("Metodo=AbrirSessao&");
                    // URL-encoding keeps an & or = inside the user name or password from splitting
                    // the form fields.
                    strPost.Append(string.Format("Usuario={0}&", WebUtility.UrlEncode(Usuario)));
                    strPost.Append(string.Format("Senha={0}", WebUtility.UrlEncode(Senha)));

                    var objRequest = (HttpWebRequest)HttpWebRequest.Create(Url);
                    objRequest.Method = "POST";
                    objRequest.Credentials = CredentialCache.DefaultCredentials;
                    objRequest.UserAgent = "Weltelin Engine Client";
                    objRequest.ContentType = "application/x-www-form-urlencoded";
                    var pfrmData = Encoding.UTF8.GetBytes(strPost.ToString());
                    // This is the UTF-8 byte count, not the character count, and it is set before
                    // GetRequestStream opens the body.
                    objRequest.ContentLength = pfrmData.Length;
                    using (Stream objStream = objRequest.GetRequestStream())
                    {
                        objStream.Write(pfrmData, 0, pfrmData.Length);
                        objStream.Close();
                    }

                    string responseString;
                    using (var objResponse = (HttpWebResponse)objRequest.GetResponse())
                    using (var objReader = new StreamReader(objResponse.GetResponseStream(), Encoding.UTF8))
                    {
                        responseString = objReader.ReadToEnd();
                        objReader.Close();
                        objResponse.Close();
                    }

                    objEngRetorno = ObterDoXML(responseString);
                    // The reply's message field carries the new session identifier, so it is
                    // copied into SessionID for later Execute calls.
                    objEngRetorno.SessionID = objEngRetorno.MensagemRetorno;
                    break;
                }
                catch (Exception ex)
                {
                    logger.WarnFormat("Erro {0} {1} {2} {3} {4}", i, Url, Usuario, ex.Message, ex.StackTrace);
                    Thread.Sleep(5000);
                    // If every attempt fails, the caller gets Sucesso false and the message of the
                    // last exception.
                    objEngRetorno.Sucesso = false;
                    objEngRetorno.MensagemRetorno = ex.Message;
                }

                logger.DebugFormat("Finalizando Solicitação Nr {0} {1} {2}", i, Url, Usuario);
            }

            return objEngRetorno;
        }

        public EngServicoRetorno Execute(string Url, string Servico, int Empresa, string SessionID, System.Collections.Specialized.NameValueCollection Parametros)
        {
            var objEngRetorno = new EngServicoRetorno();

            for (int i = 0; i < 10; i++)
            {
                logger.DebugFormat("Iniciando Solicitação Nr {0} {1} {2} {3} {4}", i, Url, Servico, Empresa, SessionID);
                try
                {
                    Url = Url.ToLower().Replace("/home", "/EngServicoXml").Replace("/wservice.aspx", "/EngServicoXml");

                    if (Url.EndsWith("/"))
                        Url += "EngServicoXml";

                    var strParametros = new StringBuilder();
                    strParametros.Append("<parametros>");

                    // Null or empty values are left out. Each remaining value is sent as
                    // dash-separated hex of its UTF-8 bytes, so "ab" becomes "61-62" and quotes or
                    // angle brackets in a value cannot break the XML.
                    foreach (var param in Parametros.AllKeys)
                    {
                        if (!string.IsNullOrEmpty(Parametros[param]))
                            strParametros.Append(string.Format("<parametro hexa=\"1\" campo=\"{0}\" valor=\"{1}\" />", param, BitConverter.ToString(Encoding.UTF8.GetBytes(Parametros[param]))));
                    }

                    strParametros.Append("</parametros>");

                    // The whole parameter document is hex-encoded again. The result holds only
                    // 0-9, A-F and dashes, so it goes into the form body without URL encoding. An
                    // empty collection still sends an empty parametros element.
                    var strHexa = BitConverter.ToString(Encoding.UTF8.GetBytes(strParametros.ToString()));

                    var strPost = new StringBuilder();
                    strPost.Append("Metodo=Execute&");
                    strPost.Append(string.Format("Servico={0}&", Servico));
                    strPost.Append(string.Format("Empresa={0}&", Empresa.ToString()));
                    strPost.Append(string.Format("SessionID={0}&", SessionID));
                    strPost.Append(string.Format("Parametros={0}&", strHexa));

                    var objRequest = (HttpWebRequest)HttpWebRequest.Create(Url);
                    objRequest.Method = "POST";
                    objRequest.Credentials = CredentialCache.DefaultCredentials;
                    objRequest.UserAgent = "Weltelin Engine Client";
                    objRequest.ContentType = "application/x-www-form-urlencoded";
                    var pfrmData = Encoding.UTF8.GetBytes(strPost.ToString());
                    objRequest.ContentLength = pfrmData.Length;
                    using (Stream objStream = objRequest.GetRequestStream())
                    {
                        objStream.Write(pfrmData, 0, pfrmData.Length);
                        objStream.Close();
                    }

                    string responseString;
                    using (var objResponse = (HttpWebResponse)objRequest.GetResponse())
                    using (var objReader = new StreamReader(objResponse.GetResponseStream(), Encoding.UTF8))
                    {
                        responseString = objReader.ReadToEnd();
                        objReader.Close();
                        objResponse.Close();
                    }

                    objEngRetorno = ObterDoXML(responseString);
                    break;
                }
                catch (Exception ex)
                {
                    logger.WarnFormat("Iniciando Solicitação Nr {0} {1} {2} {3} {4} {5} {6}", i, Url, Servico, Empresa, SessionID, ex.Message, ex.StackTrace);
                    Thread.Sleep(5000);
                    objEngRetorno.Sucesso = false;
                    objEngRetorno.MensagemRetorno = ex.Message;
                }

                logger.DebugFormat("Iniciando Solicitação Nr {0} {1} {2} {3} {4}", i, Url, Servico, Empresa, SessionID);
            }

            return objEngRetorno;
        }

        /// <summary>
        /// The reply text is written as UTF-8 into a stream that is rewound before reading. If the
        /// root element is not EngRetorno, Deserialize throws, and the calling loop treats that as
        /// a failed attempt.
        /// </summary>
        private EngServicoRetorno ObterDoXML(string xml)
        {
            logger.DebugFormat("Iniciando ObterDoXML Nr {0}", xml);
            EngServicoRetorno objRetorno = null;

            using (var ms = new MemoryStream())
            {

                var data = Encoding.UTF8.GetBytes(xml);
                ms.Write(data, 0, data.Length);
                ms.Position = 0;

                var x = new XmlSerializer(typeof(EngServicoRetorno));

                objRetorno = (EngServicoRetorno)x.Deserialize(ms);

                ms.Close();
                logger.DebugFormat("Finalizando ObterDoXML Nr {0}", xml);
            }

            if (objRetorno != null)
                objRetorno.Sucesso = (objRetorno.Codigo == "SemErro");

            return objRetorno;
        }
    }
}
