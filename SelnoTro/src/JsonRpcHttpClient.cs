/*
 * Sends each JSON-RPC call as its own HTTP POST, with the configured credentials sent on the first
 * request, and returns the reply's result element. An error member that is a JSON object raises
 * InvalidOperationException with the server's message; a null error is ignored.
 */
using System;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading.Tasks;

namespace SelnoTro
{
    class JsonRpcHttpClient : IJsonRpcClient
    {
        protected string rpcurl;
        protected string rpcuser;
        protected string rpcpass;
        /// <summary>
        /// When false, the certificate callback accepts any server certificate.
        /// </summary>
        protected bool validatecert;

        public JsonRpcHttpClient(string url, string username, string password, bool validatecert)
        {
            this.rpcurl = url;
            this.rpcuser = username;
            this.rpcpass = password;
            this.validatecert = validatecert;
        }

        public virtual async Task<JsonElement> Call(string method, params object[] @params)
        {
            var request = WebRequest.CreateHttp(this.rpcurl);
            request.ContentType = "application/json";
            request.Credentials = new NetworkCredential(this.rpcuser, this.rpcpass);
            request.PreAuthenticate = true;
            request.Method = "POST";
            request.ServerCertificateValidationCallback = ServerCertificateValidationCallback;

            using (var input = await request.GetRequestStreamAsync())
            {
                // The body is fully written and its stream closed before the response is
                // requested; id stays 0 and the version field is set to "1.1".
                await JsonSerializer.SerializeAsync(input, new JsonRpcRequest() { jsonrpc = "1.1", method = method, @params = @params });
            }
            using (var response = await request.GetResponseAsync())
            using (var input = response.GetResponseStream())
            {
                var doc = await JsonDocument.ParseAsync(input);
                var root = doc.RootElement;
                // A reply with an error object but no message property throws KeyNotFoundException
                // from GetProperty instead.
                if (root.TryGetProperty("error", out JsonElement error) && error.ValueKind == JsonValueKind.Object)
                    throw new InvalidOperationException($"RPC {method} failed: {error.GetProperty("message").GetString()}");
                return root.GetProperty("result");
            }
        }

        private bool ServerCertificateValidationCallback(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == SslPolicyErrors.None || this.validatecert == false;
        }
    }
}
