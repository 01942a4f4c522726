using System.Net;
using System.Net.Sockets;
using TvHttpClient;
using Xunit;

namespace LorvolinTests
{
    public class TvHttpClientTests
    {
        [Fact]
        public void ATvThatClosesWithoutAnAnswerFailsTheRequest()
        {
            var tvIp = IPAddress.Parse("127.0.0.9");
            var tv = new TcpListener(tvIp, 55000);
            tv.Start();
            try
            {
                tv.BeginAcceptTcpClient(result => tv.EndAcceptTcpClient(result).Close(), null);

                HttpErrorStates error;
                var response = new TvHttpClientAsync().SendRequest("<s:Envelope/>", "\"urn:x#X_SendCtrlCmd\"", tvIp, out error);

                Assert.Null(response);
                Assert.NotEqual(HttpErrorStates.Success, error);
            }
            finally
            {
                tv.Stop();
            }
        }
    }
}
