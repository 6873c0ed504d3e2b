using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using CalraTor.OfficeAddins.Core;

namespace CalraTor.OfficeAddins.Tests.Support
{
    /// <summary>
    /// A translation service on a free loopback port that answers each request ("POST /v2/translate/pass1" and its
    /// JSON body) as the test says, for replies the stand-in never gives; unanswered, the session reads signed in and
    /// anything else is not found. The settings point at it with a session token; Dispose stops it and puts the
    /// settings back.
    /// </summary>
    internal sealed class FakeTranslationService : IDisposable
    {
        private readonly RegistrySnapshot _settings = new RegistrySnapshot(@"Software\CalraTor\OpenAI");
        private readonly HttpListener _listener = new HttpListener();
        private readonly Func<string, Dictionary<string, object>, object> _answer;

        internal FakeTranslationService(Func<string, Dictionary<string, object>, object> answer)
        {
            _answer = answer;
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var address = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            _listener.Prefixes.Add(address);
            _listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
            OpenAISettingsStorage.SetServiceAddress(address);
            OpenAISettingsStorage.SetSessionToken("fake-session");
        }

        internal ConcurrentQueue<string> Requests { get; } = new ConcurrentQueue<string>();

        public void Dispose()
        {
            _listener.Close();
            _settings.Dispose();
        }

        private void Listen()
        {
            try
            {
                while (true)
                {
                    var context = _listener.GetContext();
                    ThreadPool.QueueUserWorkItem(_ => Answer(context));
                }
            }
            catch (Exception)
            {
                // The listener was closed.
            }
        }

        private void Answer(HttpListenerContext context)
        {
            try
            {
                var request = context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath;
                Requests.Enqueue(request);
                var serializer = new JavaScriptSerializer();
                string body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                {
                    body = reader.ReadToEnd();
                }

                if (request.EndsWith("/pass1"))
                {
                    // The progress dialog stays up long enough for the dialog driver to see it.
                    Thread.Sleep(300);
                }

                var answer = _answer(request, body.Length == 0 ? null : serializer.Deserialize<Dictionary<string, object>>(body))
                    ?? (request == "GET /v1/session" ? new Dictionary<string, object> { { "state", "SignedIn" } } : null);
                context.Response.StatusCode = answer == null ? 404 : 200;
                var reply = Encoding.UTF8.GetBytes(serializer.Serialize(answer ?? new Dictionary<string, object> { { "error", "not found" } }));
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(reply, 0, reply.Length);
                context.Response.Close();
            }
            catch (Exception)
            {
                // The client gave up (a canceled run) or the listener was closed.
            }
        }
    }
}
