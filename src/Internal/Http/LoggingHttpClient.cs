/*
 * Sends a GET, POST or PUT described by an HttpRequestMessage through a fresh HttpClient and
 * traces both the request and the response. Credential and cookie headers are redacted and bodies
 * are reduced to their length. The request's own headers are copied onto the client, the matching
 * client method is called, and the response is returned to the caller after logging. An
 * HttpRequestException that has an inner exception is rethrown as a NetworkCommunicationException
 * carrying the inner message; other exceptions are logged and rethrown unchanged.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Intuit.Spc.Authorization.Internal.Tracing;

namespace Intuit.Spc.Authorization.Internal.Http
{
    internal class LoggingHttpClient
    {
        public async Task<HttpResponseMessage> SendRequestAsync(string transactionName, HttpRequestMessage httpRequestMessage)
        {
            try
            {
                string requestContentString = "";
                if (httpRequestMessage.Content != null)
                {
                    // The request body is read only to report its length in the trace.
                    requestContentString = await httpRequestMessage.Content.ReadAsStringAsync();
                }

                string requestMessageString = "Sending '" + transactionName + "' request:" + Environment.NewLine +
                                              "URL: '" + httpRequestMessage.RequestUri + "'" + Environment.NewLine +
                                              "Method: " + httpRequestMessage.Method + Environment.NewLine +
                                              "Headers: '" + RedactHeaders(httpRequestMessage.Headers) + "'" + Environment.NewLine +
                                              "Content: '" + DescribeContent(requestContentString) + "'";
                CustomTraceSource.Instance.Info(requestMessageString);

                // Request headers are copied onto the client's default headers because GetAsync,
                // PostAsync and PutAsync take only a URI and content, not the message itself. The
                // client, and its connections, are disposed once the buffered response is read.
                using HttpClient httpClient = new HttpClient();
                foreach (var requestHeader in httpRequestMessage.Headers)
                {
                    // Add takes every value of a multi-valued header at once, so all of them are
                    // carried over.
                    httpClient.DefaultRequestHeaders.Add(requestHeader.Key, requestHeader.Value);
                }

                HttpResponseMessage httpResponseMessage;
                // HttpMethod compares by method name, so a method built as new HttpMethod("GET")
                // also takes this branch.
                if (httpRequestMessage.Method == HttpMethod.Get)
                {
                    httpResponseMessage = await httpClient.GetAsync(httpRequestMessage.RequestUri);
                }
                else if (httpRequestMessage.Method == HttpMethod.Post)
                {
                    httpResponseMessage = await httpClient.PostAsync(httpRequestMessage.RequestUri, httpRequestMessage.Content);
                }
                else if (httpRequestMessage.Method == HttpMethod.Put)
                {
                    httpResponseMessage = await httpClient.PutAsync(httpRequestMessage.RequestUri, httpRequestMessage.Content);
                }
                else
                {
                    // Any other method, DELETE for example, ends here; the general catch below
                    // logs the exception and rethrows it.
                    throw new NotImplementedException();
                }

                string responseContentString = "";
                if (httpResponseMessage.Content != null)
                {
                    // As with the request, the body is read only for its length in the trace.
                    responseContentString = await httpResponseMessage.Content.ReadAsStringAsync();
                }

                string responseMessageString = "Received '" + transactionName + "' response:" + Environment.NewLine +
                                               "URL: '" + httpResponseMessage.RequestMessage.RequestUri + "'" + Environment.NewLine +
                                               "Method: " + httpResponseMessage.RequestMessage.Method + Environment.NewLine +
                                               "Status: '" + httpResponseMessage.StatusCode + "' Reason: '" + httpResponseMessage.ReasonPhrase + "'" + Environment.NewLine +
                                               "Headers: '" + RedactHeaders(httpResponseMessage.Headers) + "'" + Environment.NewLine +
                                               "Content: '" + DescribeContent(responseContentString) + "'";
                CustomTraceSource.Instance.Info(responseMessageString);

                return httpResponseMessage;
            }
            catch (HttpRequestException httpRequestException)
            {
                CustomTraceSource.Instance.Error(httpRequestException);

                if (httpRequestException.InnerException != null)
                {
                    // The inner exception's message becomes the message of the new exception, and
                    // the original HttpRequestException is kept as its inner exception.
                    throw new NetworkCommunicationException(httpRequestException.InnerException.Message, httpRequestException);
                }
                else
                {
                    throw;
                }
            }
            catch (Exception exception)
            {
                CustomTraceSource.Instance.Error(exception);
                throw;
            }
        }

        private static string RedactHeaders(HttpHeaders headers)
        {
            StringBuilder headersBuilder = new StringBuilder();
            foreach (var header in headers)
            {
                // Header names are matched case-insensitively, so "authorization" is redacted too;
                // other headers are logged with their values joined by ", ".
                bool isSensitive = string.Equals(header.Key, "Authorization", StringComparison.OrdinalIgnoreCase) ||
                                   string.Equals(header.Key, "Cookie", StringComparison.OrdinalIgnoreCase) ||
                                   string.Equals(header.Key, "Set-Cookie", StringComparison.OrdinalIgnoreCase);
                headersBuilder.Append(header.Key).Append(": ")
                              .Append(isSensitive ? "<redacted>" : string.Join(", ", header.Value))
                              .Append(Environment.NewLine);
            }

            return headersBuilder.ToString();
        }

        private static string DescribeContent(string content)
        {
            // Only the length is logged, so a 20-character body appears as "<20 characters>" and
            // no body text reaches the trace.
            return "<" + content.Length + " characters>";
        }
    }
}
