/*
 * Holds a response's status, header text and body, and reads the status from the first header
 * line.
 */
using System;
using System.Net;

namespace TvHttpClient
{
    public class HttpResponse
    {
        public readonly string Header;
        public readonly string Body;
        public readonly HttpStatusCode StatusCode;

        public HttpResponse(HttpStatusCode statusCode, string header, string body)
        {
            Header = header;
            Body = body;
            StatusCode = statusCode;
        }

        /// <summary>
        /// Takes the second space-separated token of the first line, which needs a CRLF and at
        /// least three tokens. For example, "HTTP/1.1 200 OK" gives 200 (OK), while "HTTP/1.1 200"
        /// gives null.
        /// </summary>
        public static HttpStatusCode? ParseHttpStatusCode(string header)
        {
            int indexEOL = header.IndexOf("\r\n", StringComparison.Ordinal);
            if (indexEOL < 1) return null;
            var headerFirstLine = header.Substring(0, indexEOL);
            var parts = headerFirstLine.Split(' ');
            if (parts.Length < 3) return null;

            HttpStatusCode result;
            if (Enum.TryParse(parts[1], out result)) return result;
            return null;
        }
    }
}
