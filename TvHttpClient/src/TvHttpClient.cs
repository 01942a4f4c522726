/*
 * Sends a request over one blocking TCP connection to port 55000 and returns the answer as a
 * string picked by searching the text. The result is "BadRequest" for a Bad Request, the body read
 * up to Content-Length for 200 OK, the text from "<?xml" onward, "InternalServerError", or the raw
 * text otherwise. The public SendHttpPOST first wraps a SOAP body in a POST header, while
 * StartHbbtvApp sends the caller's text as it is, with a longer read timeout. The file also
 * declares the error states and the interface that TvHttpClientAsync uses.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using log4net;
using System.Diagnostics;

namespace TvHttpClient
{
    /// <summary>
    /// Results of TvHttpClientAsync.SendRequest. The first four mirror HttpClientAsync's transport
    /// states, and ClientStopped also covers a cancelled request. TimeOut comes from its own wait.
    /// UnknownError is the starting value and the case of an unreadable status line.
    /// </summary>
    public enum HttpErrorStates
    {
        Success,
        ConnectFailed,
        WriteFailed,
        ReadFailed,
        TimeOut,
        ClientStopped,
        UnknownError,
    }

    public interface ITvHttpClient
    {
        HttpResponse SendRequest(string content, string soapAction, IPAddress ip);
        HttpResponse SendRequest(string content, string soapAction, IPAddress ip, out HttpErrorStates ec);
        HttpResponse SendRequest(string raw, IPAddress ip, out HttpErrorStates ec);
    }


    public class TvHttpClient
    {
        private static readonly ILog Logger = LogManager.GetLogger("LorvolinApp");
        private bool _errorLogged;
        private uint cnt;

        public string SendHttpPOST(string postContent, string soapAction, IPAddress ip)
        {
            // Content-Length counts UTF-8 bytes, not characters; e.g. "é" is one character but 2
            // bytes.
            var bodyLength = Encoding.UTF8.GetBytes(postContent).Length;
            const string responseEnd = "\r\n\r\n";

            var sendData = "POST /pac/control_0 HTTP/1.1\r\n" +
                "Accept: text/xml\r\n" +
                "Cache-Control: no-cache\r\n" +
                "Pragma: no-cache\r\n" +
                "SOAPACTION: " +
                soapAction + "\r\n" +
                "Content-Type: text/plain; charset=utf-8\r\n" +
                "Host: " + ip + ":" + 55000 + "\r\n" +
                "Content-Length: " + bodyLength + "\r\n" +
                "Connection: Close" + responseEnd;
            // The receive buffer is 512 bytes plus the request header's character count, and reads
            // time out after 500 ms.
            return SendHttpPOST(sendData + postContent, ip, 512 + sendData.Length, 500);
        }

        //CEC-Tv appStart braucht länger
        public string StartHbbtvApp(string postContent, IPAddress ip, int readDataLength)
        {
            // postContent goes out unchanged, so it must be a complete request; reads may wait up
            // to 20 s.
            return SendHttpPOST(postContent, ip, readDataLength, 20 *1000);
        }

        private string SendHttpPOST(string postContent, IPAddress ip, int readDataLength, int responseReadTimeInMs)
        {
            const string responseEnd = "\r\n\r\n";

            using (var client = new TcpClient())
            {
                client.SendTimeout = 500;
                client.ReceiveTimeout = 500;
                var stopwatch = Stopwatch.StartNew();
                try
                {
                    // A failed connect throws to the caller; the finally block still times the
                    // attempt and logs any that took over 500 ms.
                    client.Connect(ip, 55000);
                    _errorLogged = false;
                }
                finally
                {
                    stopwatch.Stop();
                    if (stopwatch.ElapsedMilliseconds > 500)
                    {
                        Logger.ErrorFormat("connect to Tv {0} took {1}ms", ip, stopwatch.ElapsedMilliseconds);
                        _errorLogged = true;
                    }
                }


                using (var stream = client.GetStream())
                {
                    stream.ReadTimeout = responseReadTimeInMs;
                    stream.WriteTimeout = 500;
                    byte[] data = Encoding.UTF8.GetBytes(postContent);
                    stream.Write(data, 0, data.Length);
                    stream.Flush();

                    data = new byte[readDataLength];
                    var responseData = string.Empty;
                    int totalRead = 0;
                    int numBytesRead;
                    // Reads until the socket buffer is momentarily empty or the receive buffer is
                    // full, not until the response is complete; the body is read on below.
                    do
                    {
                        numBytesRead = stream.Read(data, totalRead, data.Length - totalRead);
                        //---The host has disconnected---
                        if (numBytesRead == 0)
                        {
                            // A zero-byte read in this phase returns an empty string and drops
                            // whatever was read before.
                            return string.Empty;
                        }
                        totalRead += numBytesRead;
                        responseData = Encoding.UTF8.GetString(data, 0, totalRead);
                    } while (stream.DataAvailable && totalRead < data.Length);

                    // Matched anywhere in the text and checked before "200 OK", so a response
                    // containing both phrases gives "BadRequest".
                    if (responseData.Contains("Bad Request"))
                    {
                        return string.Format("{0}", HttpStatusCode.BadRequest);
                    }
                    if (responseData.Contains("200 OK"))
                    {
                        var strIndicator = "CONTENT-LENGTH:";
                        // The length is the text between the last "CONTENT-LENGTH:" and the next
                        // CRLF, trimmed; e.g. "CONTENT-LENGTH: 120\r\n" gives 120. Convert.ToInt32
                        // throws FormatException when that text is not a number.
                        var indexOfSubstring = responseData.LastIndexOf(strIndicator) + strIndicator.Length;
                        var intSize = Convert.ToInt32(responseData.Substring(indexOfSubstring,
                            responseData.IndexOf("\r\n", indexOfSubstring) - indexOfSubstring).Trim());
                        if (intSize < 0)
                        {
                            throw new ProtocolViolationException(string.Format("Invalid Content-Length {0} received from Tv {1}", intSize, ip));
                        }

                        var newData = new byte[intSize];

                        // Body bytes that arrived with the header are moved to the front of
                        // newData. For example, a header ending at 200, 260 bytes read and a
                        // length of 100 copies 60 bytes, and the loop below reads the other 40.
                        // Min keeps a longer first read from overflowing newData.
                        if (responseData.IndexOf(responseEnd) + responseEnd.Length != responseData.Length)
                        {
                            var i = responseData.IndexOf(responseEnd) + responseEnd.Length;
                            var bodyBytes = Math.Max(0, Math.Min(totalRead - i, intSize));
                            if (bodyBytes > 0)
                            {
                                Array.Copy(data, i, newData, 0, bodyBytes);
                            }
                            totalRead = bodyBytes;
                        }
                        else
                        {
                            // Only the header arrived, so the whole body is still to be read.
                            totalRead = 0;
                        }
                        do
                        {
                            // Reading stops when the body is full or the peer closes; a short body
                            // is returned as far as it came.
                            numBytesRead = stream.Read(newData, totalRead, intSize - totalRead);
                            totalRead += numBytesRead;
                        } while (numBytesRead != 0 && totalRead < intSize);

                        stream.Close();

                        return Encoding.UTF8.GetString(newData, 0, totalRead);
                    }
                    if (string.IsNullOrEmpty(responseData))
                    {
                        return string.Empty;
                    }
                    // Other responses are cut to start at the XML declaration, which drops the
                    // header. Without one, a 500 status gives "InternalServerError" and anything
                    // else comes back raw.
                    var indexOfXml = responseData.IndexOf("<?xml", StringComparison.Ordinal);

                    if (indexOfXml == -1)
                    {
                        if (responseData.Contains("500 Internal Server Error"))
                        {
                            return HttpStatusCode.InternalServerError.ToString();
                        }
                        return responseData;
                    }
                    return responseData.Substring(indexOfXml).TrimStart();
                }
            }
        }
    }
}
