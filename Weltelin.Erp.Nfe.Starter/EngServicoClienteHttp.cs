/*
 * Calls the engine service over HTTP by posting form-encoded requests to an EngServicoXml endpoint
 * derived from the given URL. The XML reply is deserialized into EngServicoRetorno by ObterDoXML.
 * AbrirSessao and Execute share the same retry loop: up to 10 attempts with a 5-second pause after
 * each failure. When every attempt fails, the result has Sucesso false and the last exception
 * message.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using Weltelin.ERP.NFE.Starter;
using Serilog;

namespace Weltelin.ERP.NFE.Starter
{
    public class EngServicoClienteHttp : IEngServicoCliente
    {
        public EngServicoClienteHttp()
        {
            // ServicePointManager.SecurityProtocol is a process-wide setting, so creating a client
            // changes TLS selection for every HttpWebRequest in the process.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        }

        /// <summary>
        /// Usuario and Senha are URL-encoded. SessionID is copied from MensagemRetorno whenever a
        /// reply parses, whatever its Codigo.
        /// </summary>
        public EngServicoRetorno AbrirSessao(string Url, string Usuario, string Senha)
        {
            var EngRetorno = new EngServicoRetorno();
            var iter = 0;

            while (iter < 10)
            {
                Log.Debug("Iniciando Solicitação Nr {0} {1} {2}", iter, Url, Usuario);
                try
                {
                    // The whole URL is lowercased before the replacements. For example, a URL
                    // ending in "/Home" becomes one ending in "/EngServicoXml", and a URL ending
                    // in "/" gets "EngServicoXml" appended.
                    Url = Url.ToLower().Replace("/home", "/EngServicoXml").Replace("/wservice.aspx", "/EngServicoXml");
                    if (Url.EndsWith("/"))
                    {
                        Url += "EngServicoXml";
                    }

                    StringBuilder Parametros = new StringBuilder();
                    Parametros.Append("Metodo=AbrirSessao&");
                    Parametros.Append(string.Format("Usuario={0}&", WebUtility.UrlEncode(Usuario)));
                    Parametros.Append(string.Format("Senha={0}", WebUtility.UrlEncode(Senha)));

                    HttpWebRequest Requisicao = (HttpWebRequest)WebRequest.Create(Url);

                    Requisicao.Method = "POST";
                    Requisicao.Credentials = CredentialCache.DefaultCredentials;
                    Requisicao.UserAgent = "Weltelin Engine Client";
                    Requisicao.ContentType = "application/x-www-form-urlencoded";
                    byte[] bytes = Encoding.UTF8.GetBytes(Parametros.ToString());
                    Requisicao.ContentLength = bytes.Length;

                    using (Stream Saida = Requisicao.GetRequestStream())
                    {
                        Saida.Write(bytes, 0, bytes.Length);

                        Saida.Close();
                    }

                    using (HttpWebResponse Response = (HttpWebResponse)Requisicao.GetResponse())
                    using (StreamReader Entrada = new StreamReader(Response.GetResponseStream(), Encoding.UTF8))
                    {
                        string Texto = Entrada.ReadToEnd();
                        Entrada.Close();
                        Response.Close();
                        EngRetorno = this.ObterDoXML(Texto);
                    }
                    EngRetorno.SessionID = EngRetorno.MensagemRetorno;
                }
                catch (Exception ex)
                {
                    // Any exception, including HTTP errors and replies that cannot be
                    // deserialized, counts as a failed attempt. The worst case is 10 attempts with
                    // 50 seconds of pauses in total.
                    Log.Warning("Erro {0} {1} {2} {3} {4}", iter, Url, Usuario, ex.Message, ex.StackTrace);
                    //Espera 5s até tentar novamente
                    System.Threading.Thread.Sleep(5000);
                    EngRetorno.Sucesso = false;
                    EngRetorno.MensagemRetorno = ex.Message;
                    Log.Debug("Finalizando Solicitação Nr {0} {1} {2}", iter, Url, Usuario);
                    iter++;
                    continue;
                }
                break;
            }

            return EngRetorno;
        }


        /// <summary>
        /// Executa um serviço do Weltelin Engine
        /// </summary>
        /// <param name="Servico">Nome do Serviço a ser executado.</param>
        /// <param name="Parametros">Coleção de Parametros</param>
        public EngServicoRetorno Execute(string Url, string Servico, int Empresa, string SessionID, NameValueCollection Parametros)
        {
            var EngRetorno = new EngServicoRetorno();
            var iter = 0;

            // This uses the same retry rules as AbrirSessao; a reply with a Codigo other than
            // "SemErro" is not retried.
            while (iter < 10)
            {
                Log.Debug("Iniciando Solicitação Nr {0} {1} {2} {3} {4}", iter, Url, Servico, Empresa, SessionID);

                try
                {
                    Url = Url.ToLower().Replace("/home", "/EngServicoXml").Replace("/wservice.aspx", "/EngServicoXml");
                    if (Url.EndsWith("/"))
                    {
                        Url += "EngServicoXml";
                    }

                    StringBuilder oParametros = new StringBuilder();
                    oParametros.Append("<parametros>");
                    foreach (string chave in Parametros.AllKeys)
                    {
                        // Null or empty values are left out, so the receiver gets no entry for
                        // them. Each value is sent as hex of its UTF-8 bytes; for example, "ab"
                        // becomes valor="61-62", which keeps quotes and markup out of the
                        // attribute. Keys are inserted as they are.
                        if (!string.IsNullOrEmpty(Parametros[chave]))
                        {
                            oParametros.Append(string.Format("<parametro hexa=\"1\" campo=\"{0}\" valor=\"{1}\" />", chave, BitConverter.ToString(Encoding.UTF8.GetBytes(Parametros[chave]))));
                        }
                    }
                    oParametros.Append("</parametros>");

                    // The whole parameters XML is hex-encoded again, so the form field holds only
                    // hex digits and dashes. Servico, Empresa and SessionID are appended as they
                    // are.
                    string sParametros = BitConverter.ToString(Encoding.UTF8.GetBytes(oParametros.ToString()));

                    StringBuilder Conteudo = new StringBuilder();
                    Conteudo.Append("Metodo=Execute&");
                    Conteudo.Append(string.Format("Servico={0}&", Servico));
                    Conteudo.Append(string.Format("Empresa={0}&", Empresa.ToString()));
                    Conteudo.Append(string.Format("SessionID={0}&", SessionID));
                    Conteudo.Append(string.Format("Parametros={0}&", sParametros));

                    HttpWebRequest Requisicao = (HttpWebRequest)WebRequest.Create(Url);

                    Requisicao.Method = "POST";
                    Requisicao.Credentials = CredentialCache.DefaultCredentials;
                    Requisicao.UserAgent = "Weltelin Engine Client";
                    Requisicao.ContentType = "application/x-www-form-urlencoded";
                    byte[] bytes = Encoding.UTF8.GetBytes(Conteudo.ToString());
                    Requisicao.ContentLength = bytes.Length;

                    using (Stream Saida = Requisicao.GetRequestStream())
                    {
                        Saida.Write(bytes, 0, bytes.Length);

                        Saida.Close();
                    }

                    using (HttpWebResponse Response = (HttpWebResponse)Requisicao.GetResponse())
                    using (StreamReader Entrada = new StreamReader(Response.GetResponseStream(), Encoding.UTF8))
                    {
                        string Texto = Entrada.ReadToEnd();
                        Entrada.Close();
                        Response.Close();
                        // If ObterDoXML throws on a malformed reply, the catch below treats it as
                        // a failed attempt and retries.
                        EngRetorno = this.ObterDoXML(Texto);
                    }
                }
                catch (Exception ex)
                {
                    Log.Warning("Iniciando Solicitação Nr {0} {1} {2} {3} {4} {5} {6}", iter, Url, Servico, Empresa, SessionID, ex.Message, ex.StackTrace);
                    //Espera 5s até tentar novamente
                    System.Threading.Thread.Sleep(5000);
                    EngRetorno.Sucesso = false;
                    // The text of the last failure is kept, so after the tenth failure it becomes
                    // the returned message.
                    EngRetorno.MensagemRetorno = ex.Message;
                    Log.Debug("Iniciando Solicitação Nr {0} {1} {2} {3} {4}", iter, Url, Servico, Empresa, SessionID);
                    iter++;
                    continue;
                }
                break;
            }

            return EngRetorno;
        }

        /// <summary>
        /// Deserializes a document whose root element is EngRetorno. Sucesso is then recomputed as
        /// Codigo equal to "SemErro", overriding both the constructor default and any Sucesso
        /// element in the reply.
        /// </summary>
        private EngServicoRetorno ObterDoXML(string xml)
        {
            Log.Debug("Iniciando ObterDoXML Nr {0}", xml);
            EngServicoRetorno EngRetorno = null;
            using (MemoryStream Stream = new MemoryStream())
            {
                byte[] buffer = Encoding.UTF8.GetBytes(xml);
                Stream.Write(buffer, 0, buffer.Length);
                Stream.Position = 0;
                System.Xml.Serialization.XmlSerializer xmlSerializer = new System.Xml.Serialization.XmlSerializer(typeof(EngServicoRetorno));
                EngRetorno = (EngServicoRetorno)xmlSerializer.Deserialize(Stream);
                Stream.Close();
                Log.Debug("Finalizando ObterDoXML Nr {0}", xml);
            }

            if (EngRetorno != null)
            {
                EngRetorno.Sucesso = EngRetorno.Codigo == "SemErro";
            }

            return EngRetorno;
        }
    }


}
