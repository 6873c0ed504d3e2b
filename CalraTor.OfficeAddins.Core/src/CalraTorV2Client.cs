using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace CalraTor.OfficeAddins.Core
{
    /// <summary>
    /// Client of the translation service's two-pass calls. Pass 1 translates a "[Line-N]: text"
    /// block; pass 2 lays the source's formatting HTML over the locked translation. The address
    /// and the session token come from OpenAISettingsStorage. Every service call of the suite goes
    /// through SendAsync here, OpenAIClient's included.
    /// </summary>
    public class CalraTorV2Client
    {
        // One HttpClient for the process: a client per call would leave sockets behind.
        private static readonly HttpClient Http = new HttpClient();

        public Task<string> TranslatePass1Async(
            string sourceLanguage,
            string targetLanguage,
            string lineBlock,
            string domain,
            string tone,
            string jobId,
            CancellationToken cancellationToken)
        {
            return SendForFieldAsync(HttpMethod.Post, "/v2/translate/pass1", new Dictionary<string, object>
            {
                { "sourceLanguage", sourceLanguage },
                { "targetLanguage", targetLanguage },
                { "lineBlock", lineBlock },
                { "domain", domain },
                { "tone", tone },
                { "jobId", jobId }
            }, "lineBlock", cancellationToken);
        }

        public Task<string> FormatPass2Async(string lockedTranslatedText, string sourceReferenceHtml, CancellationToken cancellationToken)
        {
            return SendForFieldAsync(HttpMethod.Post, "/v2/format/pass2", new Dictionary<string, object>
            {
                { "lockedTranslatedText", lockedTranslatedText },
                { "sourceReferenceHtml", sourceReferenceHtml }
            }, "html", cancellationToken);
        }

        internal static async Task<string> SendForFieldAsync(
            HttpMethod method,
            string path,
            Dictionary<string, object> body,
            string replyField,
            CancellationToken cancellationToken)
        {
            Dictionary<string, object> reply = await SendAsync(method, path, body, cancellationToken).ConfigureAwait(false);
            object value;
            if (reply == null || !reply.TryGetValue(replyField, out value) || !(value is string))
            {
                throw new InvalidOperationException("The translation service answered " + path + " without \"" + replyField + "\".");
            }

            return (string)value;
        }

        /// <summary>
        /// Sends one JSON request with the kept session token. No address, an unreachable service
        /// and a refused request each throw with a message that says which, for the jobs' error box.
        /// The awaits do not come back to the caller's thread: the ribbon blocks the UI thread on them.
        /// </summary>
        internal static async Task<Dictionary<string, object>> SendAsync(
            HttpMethod method,
            string path,
            Dictionary<string, object> body,
            CancellationToken cancellationToken)
        {
            string address = (OpenAISettingsStorage.GetServiceAddress() ?? string.Empty).Trim();
            if (address.Length == 0)
            {
                throw new InvalidOperationException("The translation service address is not set. Enter it in Settings.");
            }

            Uri uri;
            if (!Uri.TryCreate(address.TrimEnd('/') + path, UriKind.Absolute, out uri))
            {
                throw new InvalidOperationException("The translation service address \"" + address + "\" is not a valid address.");
            }

            var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            using (var request = new HttpRequestMessage(method, uri))
            {
                string token = OpenAISettingsStorage.GetSessionToken();
                if (!string.IsNullOrEmpty(token))
                {
                    request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
                }

                if (body != null)
                {
                    request.Content = new StringContent(serializer.Serialize(body), Encoding.UTF8, "application/json");
                }

                HttpResponseMessage response;
                try
                {
                    response = await Http.SendAsync(request, cancellationToken).ConfigureAwait(false);
                }
                catch (HttpRequestException ex)
                {
                    throw new InvalidOperationException(
                        "The translation service at " + address + " could not be reached: " + (ex.InnerException ?? ex).Message, ex);
                }

                using (response)
                {
                    string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    Dictionary<string, object> reply = null;
                    try
                    {
                        reply = serializer.Deserialize<Dictionary<string, object>>(json);
                    }
                    catch (ArgumentException)
                    {
                        // Not JSON: the status below says what went wrong.
                    }

                    if (!response.IsSuccessStatusCode)
                    {
                        object error = null;
                        reply?.TryGetValue("error", out error);
                        throw new InvalidOperationException(
                            "The translation service refused " + path + " (" + (int)response.StatusCode + " " + response.ReasonPhrase + "): " +
                            (error as string ?? json));
                    }

                    return reply;
                }
            }
        }
    }
}
