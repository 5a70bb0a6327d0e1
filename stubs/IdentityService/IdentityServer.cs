// Stand-in for the OAuth identity (sign-in) service: the token endpoint (password,
// client_credentials and refresh_token grants), token revocation, and one protected resource that
// stands in for the application's own web service. Tokens are random and tracked in memory.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace IdentityService
{
    public class IdentityServer
    {
        public const string TokenPath = "/oauth2/v1/tokens/bearer";
        public const string RevokePath = "/oauth2/v1/tokens/revoke";
        public const string ResourcePath = "/v1/resource";

        private class Token
        {
            public string ClientId;
            public string Username;
            public string Scope;
            public DateTime Expiry;
            public bool IsRefreshToken;
            public string RefreshToken;
            public bool Revoked;
        }

        private readonly HttpListener mListener = new HttpListener();
        private readonly Dictionary<string, string> mClients;
        private readonly Dictionary<string, string> mUsers;
        private readonly int mAccessTokenLifetime;
        private readonly int mRefreshTokenLifetime;
        private readonly Dictionary<string, Token> mTokens = new Dictionary<string, Token>();

        public IdentityServer(int port, Dictionary<string, string> clients, Dictionary<string, string> users, int accessTokenLifetime, int refreshTokenLifetime)
        {
            BaseUrl = "http://127.0.0.1:" + port + "/";
            mClients = clients;
            mUsers = users;
            mAccessTokenLifetime = accessTokenLifetime;
            mRefreshTokenLifetime = refreshTokenLifetime;
            mListener.Prefixes.Add(BaseUrl);
        }

        public string BaseUrl { get; private set; }

        public void Start()
        {
            mListener.Start();
            Task.Run(async () =>
            {
                while (mListener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await mListener.GetContextAsync(); }
                    catch (Exception) { return; }
                    var handling = Task.Run(() => Handle(context));
                }
            });
        }

        public void Stop()
        {
            mListener.Close();
        }

        private void Handle(HttpListenerContext context)
        {
            try
            {
                string path = context.Request.Url.AbsolutePath;
                if (path == TokenPath && context.Request.HttpMethod == "POST") { HandleToken(context); }
                else if (path == RevokePath && context.Request.HttpMethod == "POST") { HandleRevoke(context); }
                else if (path == ResourcePath && context.Request.HttpMethod == "GET") { HandleResource(context); }
                else { Respond(context, 404, null); }
            }
            catch (Exception exception)
            {
                Console.Error.WriteLine(exception);
                Respond(context, 500, null);
            }
        }

        private void HandleToken(HttpListenerContext context)
        {
            string clientId = AuthenticateClient(context);
            if (clientId == null) { return; }

            NameValueCollection form = ReadForm(context);
            string scope = form["scope"];
            string username;
            string refreshToken = null;
            switch (form["grant_type"])
            {
                case "password":
                    username = form["username"];
                    string password;
                    if (username == null || !mUsers.TryGetValue(username, out password) || password != form["password"])
                    {
                        RespondError(context, 400, "invalid_grant", "The username or password is incorrect.");
                        return;
                    }
                    refreshToken = NewToken(new Token { ClientId = clientId, Username = username, Scope = scope, IsRefreshToken = true, Expiry = DateTime.UtcNow.AddSeconds(mRefreshTokenLifetime) });
                    break;
                case "client_credentials":
                    username = null;
                    break;
                case "refresh_token":
                    refreshToken = form["refresh_token"];
                    Token token = Find(refreshToken);
                    if (token == null || !token.IsRefreshToken || token.ClientId != clientId)
                    {
                        RespondError(context, 400, "invalid_grant", "The refresh token is invalid, expired or revoked.");
                        return;
                    }
                    username = token.Username;
                    scope = token.Scope;
                    break;
                default:
                    RespondError(context, 400, "unsupported_grant_type", "The grant type is not supported.");
                    return;
            }

            string accessToken = NewToken(new Token { ClientId = clientId, Username = username, Scope = scope, RefreshToken = refreshToken, Expiry = DateTime.UtcNow.AddSeconds(mAccessTokenLifetime) });
            var response = new Dictionary<string, object>
            {
                { "access_token", accessToken },
                { "token_type", "bearer" },
                { "expires_in", mAccessTokenLifetime }
            };
            if (refreshToken != null)
            {
                response["refresh_token"] = refreshToken;
                response["x_refresh_token_expires_in"] = Math.Max(1, (int)(Find(refreshToken).Expiry - DateTime.UtcNow).TotalSeconds);
            }
            if (scope != null)
            {
                response["scope"] = scope;
            }
            RespondJson(context, 200, response);
        }

        private void HandleRevoke(HttpListenerContext context)
        {
            string clientId = AuthenticateClient(context);
            if (clientId == null) { return; }

            string tokenText = ReadForm(context)["token"];
            lock (mTokens)
            {
                Token token;
                if (tokenText != null && mTokens.TryGetValue(tokenText, out token) && token.ClientId == clientId)
                {
                    token.Revoked = true;
                    if (token.IsRefreshToken)
                    {
                        foreach (Token accessToken in mTokens.Values.Where(t => t.RefreshToken == tokenText))
                        {
                            accessToken.Revoked = true;
                        }
                    }
                }
            }
            // An unknown token is not an error (RFC 7009).
            Respond(context, 200, null);
        }

        private void HandleResource(HttpListenerContext context)
        {
            string authorization = context.Request.Headers["Authorization"] ?? "";
            Token token = authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? Find(authorization.Substring(7).Trim()) : null;
            if (token == null || token.IsRefreshToken)
            {
                context.Response.AddHeader("WWW-Authenticate", "Bearer realm=\"IdentityService\", error=\"invalid_token\", error_description=\"The access token is invalid, expired or revoked.\"");
                Respond(context, 401, null);
                return;
            }
            Respond(context, 200, Encoding.UTF8.GetBytes(token.Username ?? token.ClientId), "text/plain; charset=utf-8");
        }

        /// <summary>
        /// Returns the client id of valid HTTP Basic client credentials, else answers invalid_client and returns null.
        /// </summary>
        private string AuthenticateClient(HttpListenerContext context)
        {
            string authorization = context.Request.Headers["Authorization"] ?? "";
            if (authorization.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            {
                string[] credentials = Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring(6).Trim())).Split(new[] { ':' }, 2);
                string secret;
                if (credentials.Length == 2 && mClients.TryGetValue(credentials[0], out secret) && secret == credentials[1])
                {
                    return credentials[0];
                }
            }
            RespondError(context, 401, "invalid_client", "Client authentication failed.");
            return null;
        }

        private string NewToken(Token token)
        {
            byte[] bytes = new byte[32];
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(bytes);
            }
            string text = Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            lock (mTokens)
            {
                mTokens[text] = token;
            }
            return text;
        }

        /// <summary>
        /// The live token with this text, or null when it is unknown, revoked or expired.
        /// </summary>
        private Token Find(string text)
        {
            lock (mTokens)
            {
                Token token;
                if (text == null || !mTokens.TryGetValue(text, out token) || token.Revoked || token.Expiry <= DateTime.UtcNow)
                {
                    return null;
                }
                return token;
            }
        }

        private static NameValueCollection ReadForm(HttpListenerContext context)
        {
            var form = new NameValueCollection();
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
            {
                foreach (string pair in reader.ReadToEnd().Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] parts = pair.Split(new[] { '=' }, 2);
                    form[Uri.UnescapeDataString(parts[0].Replace('+', ' '))] = parts.Length > 1 ? Uri.UnescapeDataString(parts[1].Replace('+', ' ')) : "";
                }
            }
            return form;
        }

        private static void RespondError(HttpListenerContext context, int statusCode, string error, string errorDescription)
        {
            RespondJson(context, statusCode, new Dictionary<string, object> { { "error", error }, { "error_description", errorDescription } });
        }

        private static void RespondJson(HttpListenerContext context, int statusCode, Dictionary<string, object> values)
        {
            using (var stream = new MemoryStream())
            {
                var settings = new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true };
                new DataContractJsonSerializer(typeof(Dictionary<string, object>), settings).WriteObject(stream, values);
                Respond(context, statusCode, stream.ToArray(), "application/json; charset=utf-8");
            }
        }

        private static void Respond(HttpListenerContext context, int statusCode, byte[] body, string contentType = null)
        {
            context.Response.StatusCode = statusCode;
            if (contentType != null)
            {
                context.Response.ContentType = contentType;
            }
            body = body ?? new byte[0];
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }
}
