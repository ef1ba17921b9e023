/*
 * HTTP transport and reply shapes. HttpClientHttp sends JSON POSTs synchronously with redirects
 * disabled and returns every status code as data instead of throwing. HttpResult carries the
 * status and body back to callers such as EscrowPoster. SiteReply and RegisterReply hold parsed
 * site responses.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json.Linq;

namespace CalteDex
{
    public sealed class HttpResult
    {
        public int Status;
        public string Body;
    }

    public sealed class HttpClientHttp : IHttp
    {
        /// <summary>
        /// One static client with a 20-second timeout is shared by every instance made with the
        /// parameterless constructor. The timeout constructor builds a separate client instead.
        /// </summary>
        private static readonly HttpClient DefaultClient = CreateClient(TimeSpan.FromSeconds(20));

        // Redirects off. No headers logged.
        private readonly HttpClient client;

        public HttpClientHttp()
        {
            client = DefaultClient;
        }

        public HttpClientHttp(TimeSpan timeout)
        {
            client = CreateClient(timeout);
        }

        private static HttpClient CreateClient(TimeSpan timeout)
        {
            // With automatic redirects off, a 3xx response is returned as is. EscrowPoster treats
            // it as a retryable failure.
            return new HttpClient(new System.Net.Http.HttpClientHandler { AllowAutoRedirect = false }) { Timeout = timeout };
        }

        public HttpResult Post(string url, byte[] body, System.Collections.Generic.IDictionary<string, string> headers)
        {
            using (HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Post, url))
            {
                req.Content = new ByteArrayContent(body);
                req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                foreach (var kv in headers)
                    req.Headers.TryAddWithoutValidation(kv.Key, kv.Value);
                // Blocks until the response arrives. A timeout or network failure surfaces as an
                // exception, which EscrowPoster catches and retries.
                using (HttpResponseMessage resp = client.SendAsync(req).GetAwaiter().GetResult())
                    return new HttpResult { Status = (int)resp.StatusCode, Body = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult() };
            }
        }
    }

    public sealed class SiteReply
    {
        public string Site;
        public int Status;
        public string Error;
        public long? ServerTime;
        public CloudflareToken Cloudflare;
        /// <summary>
        /// Starts empty, so callers can iterate the commands without a null check.
        /// </summary>
        public JArray Commands = new JArray();
    }

    public sealed class RegisterReply
    {
        public RegisterOutcome Outcome;
        public string Secret;
    }
}
