/*
 * Starts the web application through the repository's start script before the server tests and
 * stops it through the stop script after them, as an xUnit collection fixture. The constructor
 * finds the repository root by walking up from the test binaries, picks two free loopback ports
 * and passes them to both scripts in environment variables. Send makes a fresh client for each
 * request against the chosen HTTP port and buffers the whole reply before that client is disposed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace Obnevio.Tests.Server
{
    // The application as the README starts it: scripts/start.sh (fastcgi-mono-server4 behind nginx),
    // once for all the server tests, on two free ports so that it does not meet another running copy;
    // scripts/stop.sh at the end.
    public sealed class ServedApplication : IDisposable
    {
        /// <summary>
        /// Nearest ancestor of the test binaries' folder that holds scripts/start.sh; both scripts
        /// run from here.
        /// </summary>
        private readonly string m_root;
        private readonly int m_httpPort;
        private readonly int m_fastCgiPort;

        public ServedApplication()
        {
            m_root = AppDomain.CurrentDomain.BaseDirectory;
            // If no ancestor holds the script, the walk reaches the root, GetDirectoryName gives
            // null and Path.Combine throws ArgumentNullException.
            while (!File.Exists(Path.Combine(m_root, "scripts", "start.sh")))
            {
                // TrimEnd is needed because BaseDirectory ends in a separator: "/a/b/" would give
                // "/a/b" and the loop would never climb, while "/a/b" gives "/a".
                m_root = Path.GetDirectoryName(m_root.TrimEnd('/'));
            }

            // Port 0 lets the operating system pick an unused port for each listener.
            TcpListener http = new TcpListener(IPAddress.Loopback, 0), fastCgi = new TcpListener(IPAddress.Loopback, 0);
            http.Start();
            fastCgi.Start();
            m_httpPort = ((IPEndPoint)http.LocalEndpoint).Port;
            m_fastCgiPort = ((IPEndPoint)fastCgi.LocalEndpoint).Port;
            // Both listeners are released so the started servers can bind those same ports.
            http.Stop();
            fastCgi.Stop();

            // A failed start is cleaned up here, since xUnit calls no Dispose on a fixture whose
            // constructor throws.
            if (Run("scripts/start.sh") != 0)
            {
                Run("scripts/stop.sh");
                throw new InvalidOperationException("scripts/start.sh failed; see .run/ in " + m_root);
            }
        }

        private int Run(string script)
        {
            // UseShellExecute must be false for EnvironmentVariables to be passed on.
            ProcessStartInfo start = new ProcessStartInfo("bash", script) { WorkingDirectory = m_root, UseShellExecute = false };
            start.EnvironmentVariables["WAM_HTTP_PORT"] = m_httpPort.ToString();
            start.EnvironmentVariables["WAM_FASTCGI_PORT"] = m_fastCgiPort.ToString();
            using (Process process = Process.Start(start))
            {
                // Blocks until the script exits and returns its exit code.
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        /// <summary>A request as a browser-like client sends it, with the given cookies (none kept); a form is posted url-encoded.</summary>
        public HttpResponseMessage Send(HttpMethod method, string path, string json = null, string cookies = null, string form = null)
        {
            // With UseCookies off, the handler keeps no cookie container and the manually added
            // Cookie header is sent as given.
            using (HttpClient client = new HttpClient(new HttpClientHandler { UseCookies = false }))
            {
                HttpRequestMessage request = new HttpRequestMessage(method, "http://127.0.0.1:" + m_httpPort + path);
                request.Headers.Add("User-Agent", "ServerTests/1.0");
                if (cookies != null)
                {
                    request.Headers.Add("Cookie", cookies);
                }
                if (json != null)
                {
                    request.Content = new StringContent(json, Encoding.UTF8, "application/json");
                }
                // Checked after json, so when both are given the form body replaces the JSON one.
                if (form != null)
                {
                    request.Content = new StringContent(form, Encoding.UTF8, "application/x-www-form-urlencoded");
                }
                HttpResponseMessage response = client.SendAsync(request).Result;
                // Reads the whole body into memory so callers can still read it after the client
                // is disposed.
                response.Content.LoadIntoBufferAsync().Wait();
                return response;
            }
        }

        public void Dispose()
        {
            // Runs with the same two ports in its environment as the start script had.
            Run("scripts/stop.sh");
        }
    }

    /// <summary>
    /// Each test class marked with the "Server" collection shares one ServedApplication, created
    /// before its first test and disposed after its last.
    /// </summary>
    [CollectionDefinition("Server")]
    public class ServerCollection : ICollectionFixture<ServedApplication>
    {
    }
}
