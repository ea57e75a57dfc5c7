// Replacement for the site-configuration server: serves each site's configuration with its signed checksum.
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace Torritix.SupportAssist.SiteConfigurationServer
{
    /// <summary>
    /// Answers a GET that carries a bearer token with the configuration of its serviceTag's site,
    /// read from "&lt;serviceTag&gt;.json" in the sites folder and signed with the given key; else
    /// with 401 or 404 and an error body.
    /// </summary>
    public sealed class SiteConfigurationServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _sitesFolder;
        private readonly RSA _signingKey;

        public SiteConfigurationServer(string prefix, string sitesFolder, RSA signingKey)
        {
            _listener.Prefixes.Add(prefix);
            _sitesFolder = sitesFolder;
            _signingKey = signingKey;
        }

        /// <summary>
        /// Starts listening and answering in the background.
        /// </summary>
        public void Start()
        {
            _listener.Start();
            Task.Run(Serve);
        }

        /// <summary>
        /// Stops listening.
        /// </summary>
        public void Dispose()
        {
            _listener.Close();
        }

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception) when (!_listener.IsListening)
                {
                    return;
                }
                using HttpListenerResponse response = context.Response;
                Answer(context.Request, response);
            }
        }

        private void Answer(HttpListenerRequest request, HttpListenerResponse response)
        {
            string authorization = request.Headers["Authorization"];
            bool hasToken = authorization != null && authorization.StartsWith("Bearer ") && authorization.Length > "Bearer ".Length;
            Console.WriteLine($"{request.HttpMethod} {request.Url.AbsolutePath} {request.Url.Query} apikey: {request.Headers["apikey"] != null} bearer: {hasToken}");

            if (!hasToken)
            {
                Refuse(response, HttpStatusCode.Unauthorized, "A bearer token is required.");
                return;
            }
            string sitePath = Path.Combine(_sitesFolder, request.QueryString["serviceTag"] + ".json");
            if (!File.Exists(sitePath))
            {
                Refuse(response, HttpStatusCode.NotFound, "No site for this service tag.");
                return;
            }

            string configuration = File.ReadAllText(sitePath);
            string checksum = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(configuration)));
            string signature = Convert.ToBase64String(_signingKey.SignData(Encoding.UTF8.GetBytes(checksum),
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            byte[] body = Encoding.UTF8.GetBytes("{\"siteConfiguration\":" + configuration + ",\"checkSum\":\"" + signature + "\"}");
            response.ContentType = "application/json";
            response.OutputStream.Write(body);
        }

        private static void Refuse(HttpListenerResponse response, HttpStatusCode statusCode, string error)
        {
            response.StatusCode = (int)statusCode;
            response.ContentType = "application/json";
            response.OutputStream.Write(Encoding.UTF8.GetBytes("{\"error\":\"" + error + "\"}"));
        }
    }
}
