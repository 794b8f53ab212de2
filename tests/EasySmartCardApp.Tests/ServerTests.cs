using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace EasySmartCardApp.Tests
{
    /// <summary>
    /// Starts the built EasySmartCardApp.exe under mono, as its users start it, waits until it accepts
    /// on localhost:28440 and ends it when the tests are done. It needs an X display (xvfb-run).
    /// </summary>
    public sealed class ProgramFixture : IDisposable
    {
        private readonly Process process;
        private readonly StringBuilder output = new StringBuilder();

        public ProgramFixture()
        {
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EasySmartCardApp.exe") + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            process = Process.Start(start);
            process.OutputDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            for (int tries = 0; ; tries++)
            {
                try
                {
                    using (new TcpClient("localhost", 28440)) return;
                }
                catch (SocketException) when (tries < 100 && !process.HasExited)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public string Output
        {
            get { lock (output) return output.ToString(); }
        }

        public void Dispose()
        {
            if (!process.HasExited) process.Kill();
            process.Dispose();
        }
    }

    public class ServerTests : IClassFixture<ProgramFixture>
    {
        private readonly ProgramFixture program;

        public ServerTests(ProgramFixture program)
        {
            this.program = program;
        }

        /// <summary>Sends raw HTTP in one write, as a browser's fetch does, and reads the reply to its end.</summary>
        private static string Send(string request)
        {
            using (var client = new TcpClient("localhost", 28440))
            using (var stream = client.GetStream())
            {
                byte[] bytes = Encoding.UTF8.GetBytes(request);
                stream.Write(bytes, 0, bytes.Length);
                using (var reader = new StreamReader(stream, Encoding.UTF8)) return reader.ReadToEnd();
            }
        }

        private static string Post(string json, string contentType = "application/json")
        {
            return Send("POST / HTTP/1.1\r\nHost: localhost:28440\r\nContent-Type: " + contentType
                + "\r\nContent-Length: " + Encoding.UTF8.GetByteCount(json) + "\r\n\r\n" + json);
        }

        private static string Body(string reply)
        {
            return reply.Substring(reply.IndexOf("\r\n\r\n") + 4);
        }

        [Fact]
        public void StartedProgramListensAndLogs()
        {
            Assert.StartsWith("HTTP/1.1 200 OK\r\n", Post("{\"funcId\":\"none\"}"));
            Assert.Contains("Waiting for a connection...", program.Output);
        }

        [Fact]
        public void OptionsAnswersTheCorsPreflightWithAnEmptyBody()
        {
            string reply = Send("OPTIONS / HTTP/1.1\r\nHost: localhost:28440\r\nAccess-Control-Request-Method: POST\r\n\r\n");

            Assert.StartsWith("HTTP/1.1 200 OK\r\n", reply);
            Assert.Contains("\r\nAccess-Control-Allow-Origin: *\r\n", reply);
            Assert.Contains("\r\nAccess-Control-Allow-Methods: GET, POST, DELETE, PUT\r\n", reply);
            Assert.Contains("\r\nAccess-Control-Allow-Headers: X-Requested-With, Content-Type, X-Codingpedia\r\n", reply);
            Assert.Contains("\r\nContent-Length: 0\r\n", reply);
            Assert.Equal("", Body(reply));
        }

        [Fact]
        public void UnknownFuncIdIsRefused()
        {
            Assert.Equal("{\"rc\":\"10000\",\"rm\":\"不支援的 funcId 錯誤\"}", Body(Post("{\"funcId\":\"cardList\"}")));
        }

        [Theory]
        [InlineData("POST / HTTP/1.1\r\nHost: localhost:28440\r\nContent-Type: text/plain\r\nContent-Length: 23\r\n\r\n{\"funcId\":\"readerList\"}")]
        [InlineData("GET / HTTP/1.1\r\nHost: localhost:28440\r\n\r\n")]
        public void RequestThatIsNotAJsonPostIsRefused(string request)
        {
            Assert.Equal("{\"rc\":\"10001\",\"rm\":\"Request Tag 資料格式錯誤\"}", Body(Send(request)));
        }
    }
}
