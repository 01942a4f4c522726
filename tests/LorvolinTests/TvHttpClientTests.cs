/*
 * Tests the two TV HTTP clients against a TcpListener playing the TV. It covers a connection
 * closed without an answer, a body whose length in bytes differs from its length in characters,
 * and an answer longer than a single receive. Each test starts its own listener on the same fixed
 * address and port and stops it in finally, so the next test can bind again.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using TvHttpClient;
using Xunit;

namespace LorvolinTests
{
    public class TvHttpClientTests
    {
        private static readonly IPAddress TvIp = IPAddress.Parse("127.0.0.9");

        /// <summary>
        /// A TV on 127.0.0.9:55000 that answers one request with the reply, all at once, and keeps
        /// the connection open until the client closes it.
        /// </summary>
        private static TcpListener Answering(string reply)
        {
            // Accepts only one connection and reads the request in a single read. It then writes
            // the whole reply and drains until the client closes, with the 5-second read timeout
            // ending the wait through IOException.
            var tv = new TcpListener(TvIp, 55000);
            tv.Start();
            tv.BeginAcceptTcpClient(result =>
            {
                using (var client = tv.EndAcceptTcpClient(result))
                {
                    var stream = client.GetStream();
                    var buffer = new byte[4096];
                    stream.ReadTimeout = 5000;
                    try
                    {
                        stream.Read(buffer, 0, buffer.Length);
                        var bytes = Encoding.UTF8.GetBytes(reply);
                        stream.Write(bytes, 0, bytes.Length);
                        while (stream.Read(buffer, 0, buffer.Length) > 0)
                        {
                        }
                    }
                    catch (IOException)
                    {
                    }
                }
            }, null);
            return tv;
        }

        [Fact]
        public void ATvThatClosesWithoutAnAnswerFailsTheRequest()
        {
            var tv = new TcpListener(TvIp, 55000);
            tv.Start();
            try
            {
                // The connection is closed right after accept, before any byte of an answer is
                // sent.
                tv.BeginAcceptTcpClient(result => tv.EndAcceptTcpClient(result).Close(), null);

                HttpErrorStates error;
                var response = new TvHttpClientAsync().SendRequest("<s:Envelope/>", "\"urn:x#X_SendCtrlCmd\"", TvIp, out error);

                Assert.Null(response);
                Assert.NotEqual(HttpErrorStates.Success, error);
            }
            finally
            {
                tv.Stop();
            }
        }

        [Fact]
        public void ABodyWithMultiByteCharactersEndsAtItsContentLengthInBytes()
        {
            // The ü straddles the end of the first 512-byte read.
            var body = new string('x', 471) + "ü</ok>";
            var tv = Answering(string.Format("HTTP/1.1 200 OK\r\nContent-Length: {0}\r\n\r\n{1}", Encoding.UTF8.GetByteCount(body), body));
            try
            {
                HttpErrorStates error;
                var response = new TvHttpClientAsync().SendRequest("<s:Envelope/>", "\"urn:x#X_SendInquiryCmd\"", TvIp, out error);

                Assert.Equal(HttpErrorStates.Success, error);
                Assert.Equal(body, response.Body);
            }
            finally
            {
                tv.Stop();
            }
        }

        [Fact]
        public void TheBlockingClientReadsAnAnswerLargerThanItsReceiveBuffer()
        {
            var body = new string('x', 3000);
            // The header name is upper case, and the 3000-byte ASCII body needs more than one
            // receive. The blocking client is therefore expected to match the name regardless of
            // case and to keep reading up to the full length.
            var tv = Answering(string.Format("HTTP/1.1 200 OK\r\nCONTENT-LENGTH: {0}\r\n\r\n{1}", body.Length, body));
            try
            {
                Assert.Equal(body, new TvHttpClient.TvHttpClient().SendHttpPOST("<s:Envelope/>", "\"urn:x#X_SendInquiryCmd\"", TvIp));
            }
            finally
            {
                tv.Stop();
            }
        }
    }
}
