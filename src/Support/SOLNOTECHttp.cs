/*
 * Sends GET requests relative to the base URL given to Link, and records after each one whether a
 * server answered, its status, and the reason when none did.
 */
using System;
using System.IO;
using System.Net;

namespace SOLNOTEC.Support
{
    public class SOLNOTECHttp : IDisposable
    {
        #region " Public Fields Management "
        public Action<string>            onConsole;
        public Action<string, Exception> onException;

        /// <summary>Request timeout, in seconds.</summary>
        public int    TimeOut        { get; set; } = 15;
        public bool   Answered       { get; private set; }
        public bool   Succeeded      => Answered && Status >= 200 && Status < 300;
        public int    Status         { get; private set; }
        public string NoAnswerReason { get; private set; } = string.Empty;
        #endregion

        #region " Private Fields "
        private readonly bool keepAlive;
        private readonly bool anyCertificate;
        private Uri           baseUri;
        private string        contentType;
        #endregion

        /// <param name="anyCertificate">accepts the self-signed certificate of a device on https</param>
        public SOLNOTECHttp(bool keepAlive, bool anyCertificate)
        {
            this.keepAlive      = keepAlive;
            this.anyCertificate = anyCertificate;
        }

        /// <summary>Sets the base URL, the timeout and the accepted content type; false for an invalid URL.</summary>
        public bool Link(string baseUrl, int seconds, string contentType)
        {
            onConsole?.Invoke("SOLNOTECHttp:Link " + baseUrl);

            TimeOut          = seconds;
            this.contentType = contentType;
            return Uri.TryCreate(baseUrl, UriKind.Absolute, out baseUri);
        }

        /// <summary>
        /// Returns the body of any answer, retrying up to tries times while nothing answers, and
        /// null when nothing did.
        /// </summary>
        public string getString(string relativeUri, int tries)
        {
            for (int attempt = 1; ; attempt++)
            {
                Answered       = false;
                Status         = 0;
                NoAnswerReason = string.Empty;
                try
                {
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(baseUri, relativeUri));
                    request.Timeout   = request.ReadWriteTimeout = TimeOut * 1000;
                    request.KeepAlive = keepAlive;
                    request.Accept    = contentType;
                    if (anyCertificate) request.ServerCertificateValidationCallback = delegate { return true; };

                    using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) return read(response);
                }
                catch (WebException ex) when (ex.Response is HttpWebResponse response)
                {
                    using (response) return read(response);
                }
                catch (Exception ex)
                {
                    NoAnswerReason = ex.Message;
                    if (attempt >= tries)
                    {
                        onException?.Invoke("SOLNOTECHttp:getString " + relativeUri, ex);
                        return null;
                    }
                }
            }
        }

        private string read(HttpWebResponse response)
        {
            Answered = true;
            Status   = (int)response.StatusCode;
            using (StreamReader reader = new StreamReader(response.GetResponseStream())) return reader.ReadToEnd();
        }

        public void Dispose()
        {
            baseUri = null;
        }
    }
}
