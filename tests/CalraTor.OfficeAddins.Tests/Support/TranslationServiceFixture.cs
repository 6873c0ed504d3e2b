using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using CalraTor.OfficeAddins.Core;

namespace CalraTor.OfficeAddins.Tests.Support
{
    /// <summary>
    /// Starts the translation service stand-in (TranslationService.exe, copied beside the tests)
    /// on a free loopback port, points the settings at it and signs in. Dispose stops it and puts
    /// the service address and session token back as they were.
    /// Use: <c>using (var service = new TranslationServiceFixture()) { ... }</c> or as an IClassFixture.
    /// </summary>
    public sealed class TranslationServiceFixture : IDisposable
    {
        private readonly string _savedAddress = OpenAISettingsStorage.GetServiceAddress();
        private readonly string _savedToken = OpenAISettingsStorage.GetSessionToken();
        private readonly Process _process;

        public TranslationServiceFixture(bool signIn = true)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TranslationService.exe");
            var info = new ProcessStartInfo("mono", "\"" + exe + "\" " + port)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            var listening = new ManualResetEventSlim();
            _process = new Process { StartInfo = info };
            // The output is read to its end, so the server never blocks on a full pipe.
            _process.OutputDataReceived += (sender, e) =>
            {
                if (e.Data != null && e.Data.Contains("listening on"))
                {
                    listening.Set();
                }
            };
            _process.Start();
            _process.BeginOutputReadLine();
            if (!listening.Wait(30000))
            {
                StopService();
                throw new InvalidOperationException("The translation service stand-in did not start on port " + port + ".");
            }

            Address = "http://127.0.0.1:" + port + "/";
            OpenAISettingsStorage.SetServiceAddress(Address);
            OpenAISettingsStorage.SetSessionToken(null);
            if (signIn)
            {
                OpenAIClient.SignInAsync("tester", "secret", CancellationToken.None).GetAwaiter().GetResult();
            }
        }

        public string Address { get; }

        public void StopService()
        {
            if (!_process.HasExited)
            {
                _process.Kill();
                _process.WaitForExit(10000);
            }
        }

        public void Dispose()
        {
            StopService();
            _process.Dispose();
            OpenAISettingsStorage.SetServiceAddress(_savedAddress);
            OpenAISettingsStorage.SetSessionToken(_savedToken);
        }
    }
}
