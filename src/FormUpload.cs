/*
 * Sends HTTP POST requests with multipart form bodies, built either from key/value parameters or
 * from one byte array, and returns the response body as text with the status code passed out. Both
 * post methods build a User-Agent from the product version. Each then creates a fresh HttpClient
 * over a handler from GetHandler, whose proxy setup follows the saved ProxyType, ProxyAddress,
 * ProxyPort, ProxyUser and ProxyPass settings. They block on the async calls until the whole
 * response is read. FileParameter only holds file bytes with a name and content type.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Windows.Forms;

namespace CardReader
{
    public static class FormUpload
    {
        /// <summary>
        /// Builds a new handler on each call from the saved settings: ProxyType 1 uses the system
        /// proxy, 2 a manually set host and port, and any other value leaves the handler's proxy
        /// defaults as they are.
        /// </summary>
        private static HttpClientHandler GetHandler()
        {
            HttpClientHandler handler = new HttpClientHandler();
            handler.AllowAutoRedirect = true;
            if (Properties.Settings.Default.ProxyType == 1)
            {
                handler.UseProxy = true;
                handler.Proxy = WebRequest.GetSystemWebProxy();
            }
            else if (Properties.Settings.Default.ProxyType == 2)
            {
                // An exception anywhere in this block is swallowed, and the handler is returned
                // with whatever was set before the failure.
                try
                {
                    handler.UseProxy = true;
                    Uri proxyAddr = new UriBuilder("http", Properties.Settings.Default.ProxyAddress, Properties.Settings.Default.ProxyPort).Uri;
                    // The false argument routes local addresses through the proxy too; when no
                    // proxy user is set, the proxy gets the process's default credentials.
                    handler.Proxy = new WebProxy(proxyAddr, false) { Credentials = CredentialCache.DefaultCredentials };
                    if (!String.IsNullOrEmpty(Properties.Settings.Default.ProxyUser))
                    {
                        NetworkCredential myProxyCredentials = new NetworkCredential(Properties.Settings.Default.ProxyUser, Properties.Settings.Default.ProxyPass);
                        WebProxy myProxy = new WebProxy(proxyAddr, false) { UseDefaultCredentials = false, Credentials = myProxyCredentials };
                        // With a proxy login set, the NetworkCredential goes on the proxy alone,
                        // so the server is never sent it.
                        handler.UseDefaultCredentials = false;
                        handler.PreAuthenticate = true;
                        handler.Proxy = myProxy;
                    }
                }
                catch
                {
                }
            }
            return handler;
        }
        /// <summary>
        /// Each dictionary entry becomes text parts under its key. A HashSet&lt;string&gt; gives
        /// one part per element, so repeated fields share one name. A null value is skipped, and
        /// any other value is sent as its ToString text.
        /// </summary>
        public static string MultipartFormDataPost(string postUrl, Dictionary<string, object> postParameters, out HttpStatusCode statusCode)
        {
            string agent = "dumper " + Application.ProductVersion;
            // Detect mono
            bool isMono = Type.GetType("Mono.Runtime") != null;
            // Add suffix (mono) for this assembly
            if (isMono) agent += " (mono)";
            // Disposing the client at the end of this block also disposes the handler that
            // GetHandler made for this call.
            using (HttpClient client = new HttpClient(GetHandler()))
            {
                using (MultipartFormDataContent formData = new MultipartFormDataContent())
                {
                    client.DefaultRequestHeaders.Add("User-Agent", agent);
                    foreach (var postParameter in postParameters)
                    {
                        HashSet<string> valueList = postParameter.Value as HashSet<string>;
                        if(valueList != null) {
                            foreach (String part in valueList)
                            {
                                formData.Add(new StringContent(part), postParameter.Key); //text parameter
                            }
                        }
                        else if (postParameter.Value != null)
                        {
                            formData.Add(new StringContent(postParameter.Value.ToString()), postParameter.Key);
                        }
                    }
                    // Execute RESTful API call
                    var response = client.PostAsync(postUrl, formData).Result;
                    // Result blocks the calling thread. The body is returned for any status,
                    // errors included, so callers must check statusCode to tell success from
                    // failure.
                    statusCode = response.StatusCode;
                    return response.Content.ReadAsStringAsync().Result;
                }
            }
        }
        /// <summary>
        /// Sends the bytes as the only part of a multipart body, with disposition "attachment" and
        /// no field name or file name.
        /// </summary>
        public static string ByteArrayDataPost(string postUrl, byte[] file, out HttpStatusCode statusCode)
        {
            string agent = "dumper " + Application.ProductVersion;
            // Detect mono
            bool isMono = Type.GetType("Mono.Runtime") != null;
            // Add suffix (mono) for this assembly
            if (isMono) agent += " (mono)";
            using (HttpClient client = new HttpClient(GetHandler()))
            {
                using (MultipartFormDataContent formData = new MultipartFormDataContent())
                {
                    client.DefaultRequestHeaders.Add("User-Agent", agent);

                    var FileContent = new ByteArrayContent(file);
                    FileContent.Headers.ContentDisposition = new System.Net.Http.Headers.ContentDispositionHeaderValue("attachment");
                    formData.Add(FileContent);

                    // Execute RESTful API call
                    var response = client.PostAsync(postUrl, formData).Result;
                    statusCode = response.StatusCode;
                    return response.Content.ReadAsStringAsync().Result;
                }  
            }
        }
        /// <summary>
        /// Holds a file's bytes with an optional name and content type; the upload methods do not
        /// read it.
        /// </summary>
        public class FileParameter
        {
            public byte[] File { get; set; }
            public string FileName { get; set; }
            public string ContentType { get; set; }
            /// <summary>
            /// The shorter constructors chain down, passing null for the file name and content type
            /// they lack.
            /// </summary>
            public FileParameter(byte[] file) : this(file, null) { }
            public FileParameter(byte[] file, string filename) : this(file, filename, null) { }
            public FileParameter(byte[] file, string filename, string contenttype)
            {
                File = file;
                FileName = filename;
                ContentType = contenttype;
            }
        }
    }
}
