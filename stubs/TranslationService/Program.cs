// Stand-in for the product's translation and sign-in service, which is not part of this suite.
// It answers the add-ins' clients (CalraTorV2Client, OpenAIClient) over HTTP on 127.0.0.1 only:
//   mono TranslationService.exe <port>
// Every body is JSON (JavaScriptSerializer); every answer but the sign-in needs the header
// "Authorization: Bearer <sessionToken>" from a sign-in made since the server started.
//   POST /v1/session              {"account","password"}                 -> {"sessionToken"}
//   GET  /v1/session                                                      -> {"state":"SignedIn"|"NeedsLogin"}
//   POST /v1/translate            {"model","prompt","jobId"}             -> {"text"}  (Line-N: lines)
//   POST /v2/translate/pass1      {"sourceLanguage","targetLanguage","lineBlock","domain","tone","jobId"}
//                                                                         -> {"lineBlock"} ([Line-N]: lines)
//   POST /v2/format/pass2         {"lockedTranslatedText","sourceReferenceHtml"} -> {"html"}
// Failures answer {"error":"message"} with 400 (bad request), 401 (no known session) or 404.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace TranslationService
{
    internal static class Program
    {
        private static readonly ConcurrentDictionary<string, string> Sessions = new ConcurrentDictionary<string, string>();
        private static Translator _translator;

        private static int Main(string[] args)
        {
            int port;
            if (args.Length != 1 || !int.TryParse(args[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out port) || port < 1 || port > 65535)
            {
                Console.Error.WriteLine("usage: mono TranslationService.exe <port>");
                return 2;
            }

            _translator = new Translator(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "glossary.txt"));
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture) + "/");
            listener.Start();
            Console.WriteLine("Translation service stand-in listening on http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture) + "/");
            Console.Out.Flush();

            while (listener.IsListening)
            {
                HttpListenerContext context = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }

            return 0;
        }

        private static void Handle(HttpListenerContext context)
        {
            var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            int status = 200;
            object reply;
            try
            {
                reply = Answer(context.Request, serializer, out status);
            }
            catch (Exception ex)
            {
                status = 400;
                reply = Error(ex.Message);
            }

            Console.WriteLine(context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath + " -> " + status.ToString(CultureInfo.InvariantCulture));
            byte[] body = Encoding.UTF8.GetBytes(serializer.Serialize(reply));
            try
            {
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.OutputStream.Close();
            }
            catch (Exception ex)
            {
                // A caller that gave up (a canceled job) must not end the server.
                Console.WriteLine("reply not delivered: " + ex.Message);
            }
        }

        private static object Answer(HttpListenerRequest request, JavaScriptSerializer serializer, out int status)
        {
            status = 200;
            string path = request.Url.AbsolutePath.TrimEnd('/');
            bool post = request.HttpMethod == "POST";
            Dictionary<string, object> body = new Dictionary<string, object>();
            if (post)
            {
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                {
                    string json = reader.ReadToEnd();
                    body = string.IsNullOrWhiteSpace(json) ? body : serializer.Deserialize<Dictionary<string, object>>(json);
                }
            }

            if (path == "/v1/session" && post)
            {
                if (string.IsNullOrWhiteSpace(Field(body, "account")) || string.IsNullOrEmpty(Field(body, "password")))
                {
                    status = 401;
                    return Error("Sign-in needs an account and a password.");
                }

                string token = Guid.NewGuid().ToString("N");
                Sessions[token] = Field(body, "account");
                return new Dictionary<string, object> { { "sessionToken", token } };
            }

            bool known = IsKnownSession(request);
            if (path == "/v1/session" && !post)
            {
                return new Dictionary<string, object> { { "state", known ? "SignedIn" : "NeedsLogin" } };
            }

            if (path != "/v1/translate" && path != "/v2/translate/pass1" && path != "/v2/format/pass2" || !post)
            {
                status = 404;
                return Error("No such service call: " + request.HttpMethod + " " + path);
            }

            if (!known)
            {
                status = 401;
                return Error("Not signed in, or the session has ended. Sign in again in Settings.");
            }

            switch (path)
            {
                case "/v1/translate":
                    return new Dictionary<string, object> { { "text", _translator.TranslatePrompt(Field(body, "prompt")) } };
                case "/v2/translate/pass1":
                    return new Dictionary<string, object> { { "lineBlock", _translator.TranslateLineBlock(Field(body, "lineBlock"), Field(body, "targetLanguage")) } };
                default:
                    return new Dictionary<string, object> { { "html", Translator.FormatPass2(Field(body, "lockedTranslatedText"), Field(body, "sourceReferenceHtml")) } };
            }
        }

        private static bool IsKnownSession(HttpListenerRequest request)
        {
            string header = request.Headers["Authorization"] ?? string.Empty;
            const string scheme = "Bearer ";
            return header.StartsWith(scheme, StringComparison.OrdinalIgnoreCase)
                && Sessions.ContainsKey(header.Substring(scheme.Length).Trim());
        }

        private static string Field(Dictionary<string, object> body, string name)
        {
            object value;
            return body != null && body.TryGetValue(name, out value) && value != null ? Convert.ToString(value, CultureInfo.InvariantCulture) : string.Empty;
        }

        private static Dictionary<string, object> Error(string message)
        {
            return new Dictionary<string, object> { { "error", message } };
        }
    }
}
