using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace CalraTor.OfficeAddins.Core
{
    /// <summary>
    /// Client of the translation service's sign-in, session and legacy prompt calls. The pass
    /// methods are CalraTorV2Client's calls under the names the Word add-in uses.
    /// </summary>
    public class OpenAIClient
    {
        public enum SessionState
        {
            NeedsLogin,
            SignedIn
        }

        public class SessionStatus
        {
            public SessionState State { get; set; }
        }

        private readonly string _model;
        private readonly CalraTorV2Client _v2 = new CalraTorV2Client();

        public OpenAIClient(string model)
        {
            _model = model;
        }

        /// <summary>
        /// NeedsLogin without a kept session token, or when the service does not know the token;
        /// the service is asked only when there is a token.
        /// </summary>
        public static async Task<SessionStatus> GetSessionStatusAsync(CancellationToken cancellationToken)
        {
            if (string.IsNullOrEmpty(OpenAISettingsStorage.GetSessionToken()))
            {
                return new SessionStatus { State = SessionState.NeedsLogin };
            }

            Dictionary<string, object> reply = await CalraTorV2Client.SendAsync(HttpMethod.Get, "/v1/session", null, cancellationToken).ConfigureAwait(false);
            object state = null;
            reply?.TryGetValue("state", out state);
            return new SessionStatus
            {
                State = string.Equals(state as string, "SignedIn", StringComparison.Ordinal) ? SessionState.SignedIn : SessionState.NeedsLogin
            };
        }

        /// <summary>Asks the service for a session and keeps its token; throws when it refuses.</summary>
        public static async Task SignInAsync(string account, string password, CancellationToken cancellationToken)
        {
            string token = await CalraTorV2Client.SendForFieldAsync(HttpMethod.Post, "/v1/session", new Dictionary<string, object>
            {
                { "account", account },
                { "password", password }
            }, "sessionToken", cancellationToken).ConfigureAwait(false);
            OpenAISettingsStorage.SetSessionToken(token);
        }

        /// <summary>The legacy call: the reply holds the prompt's "Line-N:" lines translated.</summary>
        public Task<string> TranslateAsync(string prompt, string jobId, CancellationToken cancellationToken)
        {
            return CalraTorV2Client.SendForFieldAsync(HttpMethod.Post, "/v1/translate", new Dictionary<string, object>
            {
                { "model", _model },
                { "prompt", prompt },
                { "jobId", jobId }
            }, "text", cancellationToken);
        }

        public Task<string> TranslatePass1LineBlockAsync(
            string sourceLanguage,
            string targetLanguage,
            string lineBlock,
            string domain,
            string tone,
            string jobId,
            CancellationToken cancellationToken)
        {
            return _v2.TranslatePass1Async(sourceLanguage, targetLanguage, lineBlock, domain, tone, jobId, cancellationToken);
        }

        public Task<string> FormatPass2Async(string lockedTranslatedText, string sourceReferenceHtml, CancellationToken cancellationToken)
        {
            return _v2.FormatPass2Async(lockedTranslatedText, sourceReferenceHtml, cancellationToken);
        }
    }
}
