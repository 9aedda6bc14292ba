/*
 * Wraps one HttpClient that Link builds on a base address, timeout and Accept header; Link must
 * come before any call, as the client is null until then. Every call goes through send, which
 * resets Answered and Status first, so they describe the latest call, and Outcome sorts that
 * result into what to do next. A request with no answer, a connection error or time-out, returns
 * null with Answered false; any status, even an error, counts as answered and returns the body.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// What a failed call tells the caller to do.
    /// </summary>
    public enum HttpOutcome
    {
        Ok,
        /// <summary>No answer, a time-out, 429 or 5xx: try later.</summary>
        Later,
        /// <summary>401 or 403.</summary>
        Refused,
        Failed
    }

    /// <summary>
    /// A small HTTP client on one base address. Each call leaves Answered, Succeeded, Status and
    /// Outcome for the caller to read.
    /// </summary>
    public class SOLNOTECHttp : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;

        private readonly bool _insecure;
        private readonly bool _redirects;
        private HttpClient _client;

        public SOLNOTECHttp(bool insecure, bool redirects)
        {
            _insecure = insecure;
            _redirects = redirects;
        }

        public bool Answered { get; private set; }
        public bool Succeeded => Answered && Status >= 200 && Status < 300;
        public int Status { get; private set; }

        /// <summary>
        /// Checked in order: 204 is Ok, 503 or 429 is Later, 401 is Refused, and 404 or a 3xx left
        /// unfollowed falls to Failed.
        /// </summary>
        public HttpOutcome Outcome
            => Succeeded ? HttpOutcome.Ok
             : !Answered || Status == 429 || Status >= 500 ? HttpOutcome.Later
             : Status == 401 || Status == 403 ? HttpOutcome.Refused
             : HttpOutcome.Failed;

        public void Link(string baseUrl, int timeoutSeconds, string accept)
        {
            onConsole?.Invoke("Link " + baseUrl);

            var handler = new HttpClientHandler { AllowAutoRedirect = _redirects };

            if (_insecure)
                handler.ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator;

            // Replacing the client also drops headers set on the old one, so
            // AddBearerAuthentication must follow Link.
            _client?.Dispose();
            _client = new HttpClient(handler) { BaseAddress = new Uri(baseUrl), Timeout = TimeSpan.FromSeconds(timeoutSeconds) };
            _client.DefaultRequestHeaders.Accept.ParseAdd(accept);
        }

        public void AddBearerAuthentication(string token)
        {
            onConsole?.Invoke("AddBearerAuthentication");
            _client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        /// <summary>GETs the address, trying as often as tries says while nothing answers; null without an answer.</summary>
        public string getString(string address, int tries)
        {
            onConsole?.Invoke("getString " + address);

            // A factory, because an HttpRequestMessage can be sent only once.
            Func<HttpRequestMessage> request = () => new HttpRequestMessage(HttpMethod.Get, address);
            string text = send(request);

            // With tries 3 and no answer at all it sends three times; it stops after the first
            // answer whatever its status, and tries of 0 or 1 send once.
            for (int i = 1; i < tries && !Answered; i++)
                text = send(request);

            return text;
        }

        /// <summary>POSTs the body, with the extra headers given as name, value pairs; null without an answer.</summary>
        public string postString(string address, string body, string[] headers, string contentType)
        {
            onConsole?.Invoke("postString " + address);

            return send(() =>
            {
                var request = new HttpRequestMessage(HttpMethod.Post, address) { Content = new StringContent(body ?? string.Empty, Encoding.UTF8, contentType) };

                // Takes pairs while both halves exist, so an odd trailing name is ignored.
                for (int i = 0; headers != null && i + 1 < headers.Length; i += 2)
                    request.Headers.TryAddWithoutValidation(headers[i], headers[i + 1]);

                return request;
            });
        }

        /// <summary>Names and values, in turn, as an url-encoded form.</summary>
        public static string form(string[] namesAndValues)
            => string.Join("&", Enumerable.Range(0, namesAndValues.Length / 2)
                                          .Select(i => Uri.EscapeDataString(namesAndValues[2 * i]) + "=" + Uri.EscapeDataString(namesAndValues[2 * i + 1] ?? string.Empty)));

        public void Dispose()
        {
            _client?.Dispose();
            _client = null;
        }

        private string send(Func<HttpRequestMessage> request)
        {
            Answered = false;
            Status = 0;

            try
            {
                // The synchronous Send blocks the calling thread until the response or the
                // client's Timeout.
                using (HttpResponseMessage response = _client.Send(request()))
                {
                    Status = (int)response.StatusCode;
                    Answered = true;

                    using (var reader = new System.IO.StreamReader(response.Content.ReadAsStream()))
                        return reader.ReadToEnd();
                }
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is OperationCanceledException)
            {
                // Time-outs arrive as OperationCanceledException; other exceptions reach the
                // caller.
                onConsole?.Invoke("no answer: " + ex.Message);
                return null;
            }
        }
    }
}
