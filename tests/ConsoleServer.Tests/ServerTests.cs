/*
 * Tests the server by running it as a child dotnet process, connecting on localhost port 5687 and
 * checking its replies, printed output and exit. RunSession starts the process, waits for its
 * ready line, and gives a connected client to each test's callback. Once that client is disposed,
 * the server must exit with code 0 within five seconds, and the rest of its output is returned for
 * assertions.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace ConsoleServer.Tests
{
    // Runs the built program as a child process: the server never stops its listener,
    // so a second Server.Main in one process would find the port taken.
    public class ServerTests
    {
        private static string RunSession(System.Action<TcpClient> talk)
        {
            var info = new ProcessStartInfo("dotnet", "ConsoleServer.dll")
            {
                WorkingDirectory = System.AppContext.BaseDirectory,
                RedirectStandardOutput = true
            };
            var server = Process.Start(info);
            try
            {
                // Waiting for this line before connecting makes sure the listener is up, so the
                // connect is not refused.
                Assert.Equal("Waiting for connection...", server.StandardOutput.ReadLine());
                using (var client = new TcpClient("127.0.0.1", 5687))
                {
                    talk(client);
                }
                // Disposing the client above closes the connection, and that close is what should
                // let the server end.
                Assert.True(server.WaitForExit(5000), "the server did not end");
                Assert.Equal(0, server.ExitCode);
                return server.StandardOutput.ReadToEnd();
            }
            finally
            {
                // This only runs when an assertion failed early, so a stray server cannot keep
                // holding the port.
                if (!server.HasExited)
                {
                    server.Kill();
                }
            }
        }

        private static string Exchange(NetworkStream stream, string message)
        {
            stream.Write(Encoding.ASCII.GetBytes(message));
            var buffer = new byte[256];
            // Returns whatever a single Read delivers, at most 256 bytes, decoded as ASCII.
            return Encoding.ASCII.GetString(buffer, 0, stream.Read(buffer));
        }

        [Fact]
        public void RepliesWithSlashBeforeEachSpaceAndEndsWhenClientCloses()
        {
            string output = RunSession(client =>
            {
                Assert.Equal("a/ b/ c", Exchange(client.GetStream(), "a b c"));
                // A second exchange on the same stream shows the server handles several messages
                // per connection and leaves a message without spaces unchanged.
                Assert.Equal("abc", Exchange(client.GetStream(), "abc"));
            });

            Assert.Contains("Connection accepted.", output);
            Assert.Contains("Client sent: a b c", output);
            Assert.Contains("Result: a/ b/ c", output);
        }

        [Fact]
        public void EndsAfterPrintingOnceWhenClientResetsTheConnection()
        {
            // Once the reply has come, Close(0) resets the connection instead of closing it.
            string output = RunSession(client =>
            {
                client.GetStream().Write(Encoding.ASCII.GetBytes("a b c"));
                // Polling until reply bytes arrive makes sure the reset comes after the server has
                // answered.
                while (client.Available == 0)
                {
                    Thread.Sleep(10);
                }
                client.Client.Close(0);
            });

            // Exactly one IOException in the output, together with the exit check in RunSession,
            // shows the server reports the reset once and then ends.
            Assert.Single(Regex.Matches(output, "IOException"));
        }
    }
}
