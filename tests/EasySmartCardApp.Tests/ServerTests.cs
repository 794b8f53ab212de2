/*
 * Starts the built program once under mono and runs raw HTTP requests against its port 28440,
 * checking the exact replies. ProgramFixture launches the process, points its smart-card library
 * at a temporary readers file, and waits for the port to accept. Every test shares that one
 * process, so each test rewrites ReadersFile before it sends. Send writes a request in timed parts
 * and reads until the server closes the connection, and Body cuts the headers off the reply.
 */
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
    /// on localhost:28440 and ends it when the tests are done. It needs an X display (xvfb-run) and the
    /// smart-card stand-in built in stubs/ (make -C stubs), which plays the readers of ReadersFile.
    /// </summary>
    public sealed class ProgramFixture : IDisposable
    {
        private readonly Process process;
        private readonly StringBuilder output = new StringBuilder();

        public string ReadersFile { get; } = Path.GetTempFileName();

        public ProgramFixture()
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(root, "stubs"))) root = Path.GetDirectoryName(root.TrimEnd('/'));
            // The quotes keep an exe path containing spaces as a single mono argument.
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EasySmartCardApp.exe") + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            // This puts the libraries in stubs/ on the loader's search path, so the program loads
            // them ahead of any system ones.
            start.EnvironmentVariables["LD_LIBRARY_PATH"] = Path.Combine(root, "stubs");
            // Passing the file's path, not its contents, lets each test change the readers by
            // rewriting the file while the program keeps running.
            start.EnvironmentVariables["WINSCARD_READERS"] = ReadersFile;
            process = Process.Start(start);
            // The event fires on a pool thread, so the output property takes the same lock to read
            // the builder.
            process.OutputDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            // This polls up to 100 times, 100 ms apart, which is about 10 s. When the filter turns
            // false, either from the try count or because the process has exited, the
            // SocketException escapes and the fixture fails.
            for (int tries = 0; ; tries++)
            {
                try
                {
                    // One successful connect shows the server is listening, and the test
                    // connection is closed at once.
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
            // Kill on a process that has already exited would throw, hence the check.
            if (!process.HasExited) process.Kill();
            process.Dispose();
            File.Delete(ReadersFile);
        }
    }

    /// <summary>
    /// The class fixture builds one ProgramFixture for all tests here and disposes it after the
    /// last.
    /// </summary>
    public class ServerTests : IClassFixture<ProgramFixture>
    {
        private readonly ProgramFixture program;

        public ServerTests(ProgramFixture program)
        {
            this.program = program;
        }

        /// <summary>
        /// Sends raw HTTP, each part in its own write 200 ms after the one before (a browser's fetch sends a
        /// short request in one), and reads the reply to its end; no reply in 5 s fails.
        /// </summary>
        private static string Send(params string[] parts)
        {
            // With ReceiveTimeout set, a stalled read throws after 5 s instead of hanging the
            // test.
            using (var client = new TcpClient("localhost", 28440) { ReceiveTimeout = 5000 })
            using (var stream = client.GetStream())
            {
                for (int i = 0; i < parts.Length; i++)
                {
                    if (i > 0) Thread.Sleep(200);
                    byte[] bytes = Encoding.UTF8.GetBytes(parts[i]);
                    stream.Write(bytes, 0, bytes.Length);
                }
                // ReadToEnd returns only when the server closes the connection, so a server that
                // keeps it open fails through the timeout.
                using (var reader = new StreamReader(stream, Encoding.UTF8)) return reader.ReadToEnd();
            }
        }

        private static string Post(string json)
        {
            // Content-Length counts UTF-8 bytes, not chars, so any non-ASCII JSON still gets the
            // right length.
            return Send("POST / HTTP/1.1\r\nHost: localhost:28440\r\nContent-Type: application/json\r\nContent-Length: "
                + Encoding.UTF8.GetByteCount(json) + "\r\n\r\n" + json);
        }

        private static string Body(string reply)
        {
            // If the reply has no blank line, IndexOf gives -1 and this returns the reply from
            // index 3.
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
        [InlineData("POST / HTTP/1.1\r\nHost: localhost:28440\r\nContent-Length: 23\r\n\r\n{\"funcId\":\"readerList\"}")]
        public void RequestThatIsNotAJsonPostIsRefused(string request)
        {
            // A text/plain POST, a GET, and a POST with no Content-Type all get the same 10001
            // reply.
            Assert.Equal("{\"rc\":\"10001\",\"rm\":\"Request Tag 資料格式錯誤\"}", Body(Send(request)));
        }

        [Fact]
        public void ReaderListGivesTheNamesOfAllReaders()
        {
            // The comment line is skipped, and only the part before the first '|' appears in
            // readerList.
            File.WriteAllText(program.ReadersFile, "# two readers\nReader A\nReader B|04A1B2C3\n");

            Assert.Equal("{\"rc\":\"00000\",\"rm\":\"成功\",\"readerList\":[\"Reader A\",\"Reader B\"]}",
                Body(Post("{\"funcId\":\"readerList\"}")));
        }

        [Fact]
        public void RequestIsReadToTheEndOfItsBody()
        {
            File.WriteAllText(program.ReadersFile, "Reader A\n");
            string head = "POST / HTTP/1.1\r\nContent-Type: application/json\r\nContent-Length: 23\r\n";
            string json = "{\"funcId\":\"readerList\"}";
            string expected = "{\"rc\":\"00000\",\"rm\":\"成功\",\"readerList\":[\"Reader A\"]}";

            // The head and the body in two writes.
            Assert.Equal(expected, Body(Send(head + "\r\n", json)));
            // One write of exactly 1024 bytes.
            Assert.Equal(expected, Body(Send(head + "X-Pad: " + new string('a', 1024 - head.Length - 11 - json.Length) + "\r\n\r\n" + json)));
        }

        [Fact]
        public void ReaderListWithoutReadersFails()
        {
            File.WriteAllText(program.ReadersFile, "# no reader\n");

            // A file holding only a comment gives no readers, which yields rc 20000.
            Assert.Equal("{\"rc\":\"20000\",\"rm\":\"讀卡機連接失敗\"}", Body(Post("{\"funcId\":\"readerList\"}")));
        }

        [Theory]
        // The application with a version-2 purse whose ID starts with 2: the ID's BCD digits are the card number.
        [InlineData("Reader 1|04A1B2C3|A000000322100701|022012345678901234",
            "{\"rc\":\"00000\",\"rm\":\"成功\",\"cardUID\":\"2012345678901234\",\"cardUIDLen\":7,\"purseVerNum\":2,\"purseID\":\"2012345678901234\"}")]
        // The application with a purse ID that does not start with 2: the UID bytes reversed, in decimal.
        [InlineData("Reader 1|04A1B2C3|A000000322100701|021012345678901234",
            "{\"rc\":\"00000\",\"rm\":\"成功\",\"cardUID\":\"3283263748\",\"cardUIDLen\":4,\"purseVerNum\":2,\"purseID\":\"1012345678901234\"}")]
        [InlineData("Reader 1|04A1B2C3",
            "{\"rc\":\"00000\",\"rm\":\"成功 [Mifare Card]\",\"cardUID\":\"3283263748\",\"cardUIDLen\":4,\"purseVerNum\":0,\"purseID\":\"\"}")]
        [InlineData("Reader 1|04A1B2C3|A000000322100799|022012345678901234",
            "{\"rc\":\"00000\",\"rm\":\"成功 [Mifare Card(聯名卡)]\",\"cardUID\":\"3283263748\",\"cardUIDLen\":4,\"purseVerNum\":0,\"purseID\":\"\"}")]
        [InlineData("Reader 1|04A1B2C3|A000000322100701",
            "{\"rc\":\"60001\",\"rm\":\"卡片狀態有問題,請洽悠遊卡公司\",\"purseVerNum\":0,\"purseID\":\"\"}")]
        [InlineData("Reader 1", "{\"rc\":\"20000\",\"rm\":\"讀卡機連接失敗\"}")]
        [InlineData("Reader 2|04A1B2C3", "{\"rc\":\"20000\",\"rm\":\"讀卡機連接失敗\"}")]
        public void CardUIDReadsTheCardInTheReader(string readers, string expected)
        {
            // The request always names "Reader 1". So a line for "Reader 2", or "Reader 1" with no
            // field after its name, leaves nothing to read and gives 20000.
            File.WriteAllText(program.ReadersFile, readers + "\n");

            Assert.Equal(expected, Body(Post("{\"funcId\":\"cardUID\",\"readerName\":\"Reader 1\"}")));
        }
    }
}
