namespace ConsoleServer
{
    internal static class Server
    {
        // This main() is waiting for a TCP connection.
        // When the client connects to this, the console will
        // printout the contents of the sentence the client is sending.
        //
        [System.STAThread]
        public static void Main()
        {
            // Bound to loopback, so only processes on this machine can connect.
            var server = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Parse("127.0.0.1"), 5687);
            server.Start();

            Print("Waiting for connection...");

            // this will keep running until something breaks,
            // or it's closed.
            try
            {
                // Only one client is ever accepted, and later connection attempts are not served.
                System.Net.Sockets.TcpClient connection = server.AcceptTcpClient();

                Print("Connection accepted.");

                while (connection.Connected)
                {
                    // Any error thrown here is printed; the loop goes on with the
                    // next message while the client is still connected.
                    try
                    {
                        var stream = connection.GetStream();

                        var incomingData = new byte[checked(connection.ReceiveBufferSize + 1)];
                        int bytesRead = stream.Read(incomingData, 0, connection.ReceiveBufferSize);
                        // Zero bytes means the client closed its side, so the loop ends and Main
                        // returns.
                        if (bytesRead == 0)
                        {
                            break;
                        }
                        // Only the bytes actually read are decoded, so leftover buffer contents
                        // never reach the text.
                        var dataFromClient = System.Text.Encoding.ASCII.GetString(incomingData, 0, bytesRead);

                        Print("Client sent: " + dataFromClient);

                        // Each space gains a slash before it, so "a b c" (5 chars) becomes "a/ b/
                        // c" (7 chars) and the reply grows by one byte per space.
                        string processedData = dataFromClient.Replace(" ", "/ ");

                        byte[] outgoingData = System.Text.Encoding.ASCII.GetBytes(processedData);

                        stream.Write(outgoingData, 0, outgoingData.Length);

                        Print("Result: " + processedData);

                    }
                    catch (System.Exception ex)
                    {
                        Print(ex.ToString());
                    }
                }
            }
            catch (System.Exception ex)
            {
                Print(ex.ToString());
            }
        }

        public static void Print(string Text)
        {
            System.Console.WriteLine(Text);
        }
    }
}
