/*
 * Reads one HTTP request straight from the network stream in protocol order: the request line with
 * path and query parameters, then header lines up to a blank line, then Content-Length bytes of
 * body. Malformed input is reported as RequestParserException carrying the HTTP status for
 * HttpSession to send back. A connection that closes while a line is being read surfaces as
 * IOException.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net.Sockets;
using System.Net;
using System.IO;
using DALRORO.Utility.SimpleHttpServer.Common;

namespace DALRORO.Utility.SimpleHttpServer.Common
{
    internal class RequestParser
    {
        public RequestParser()
        { }

        public static HttpRequest Parse(NetworkStream stream)
        {
            HttpRequest req = new HttpRequest();
            ParseRequestLine(stream, req);

            string line;
            while ((line = ReadLine(stream)).Length > 0)
            {
                req.HeadersImpl.AddHttpHeaderLine(line);
            }

            ParseMessageBody(stream, req);

            return req;
        }

        /// <summary>
        /// Reads byte by byte so nothing past the line end is consumed, which leaves the body in
        /// the stream for ParseMessageBody. Lines end at LF and every CR is dropped, so both CRLF
        /// and bare LF work. End of stream throws IOException.
        /// </summary>
        private static string ReadLine(NetworkStream stream)
        {
            IList<byte> list = new List<byte>(100);

            int data;
            while (true)
            {
                data = stream.ReadByte();
                if (data == -1)
                {
                    throw new IOException("Connection closed");
                }

                if (data == '\n')
                {
                    break;
                }
                
                if (data == '\r')
                    continue;

                list.Add(Convert.ToByte(data));
            }

            byte[] bytes = new byte[list.Count];
            list.CopyTo(bytes, 0);
            return Encoding.ASCII.GetString(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Only GET and POST with HTTP/1.1 are accepted; anything else gets 405. Example: "GET
        /// /a?x=1&amp;y=b+c%21 HTTP/1.1" gives Url "/a", Query "x=1&amp;y=b+c%21" and Params x="1",
        /// y="b c!".
        /// </summary>
        private static void ParseRequestLine(NetworkStream stream, HttpRequest req)
        {
            string cmdline = ReadLine(stream);

            var reCmdLine = new System.Text.RegularExpressions.Regex(@"(GET|POST)\s+(\S+)\s+HTTP/1\.1");
            var match = reCmdLine.Match(cmdline);
            if (!match.Success || match.Groups.Count != 3)
                throw new RequestParserException(HttpStatusCode.MethodNotAllowed, "Unsupported method " + cmdline);

            string method = match.Groups[1].Value;
            string path = match.Groups[2].Value;

            int i = path.IndexOf('?');
            if (i < 0)
            {
                req.Url = path;
                req.Query = "";
                return;
            }

            req.Url = path.Substring(0, i);
            req.Query = path.Substring(i + 1);

            // Empty pieces, as in "a=1&&b=2", are skipped. A piece without '=' or a repeated key
            // fails the whole request with 400.
            string[] paramsOfQuery = req.Query.Split('&', StringSplitOptions.RemoveEmptyEntries);
            foreach (string paramOfQuery in paramsOfQuery)
            {
                int j = paramOfQuery.IndexOf('=');
                if (j < 0)
                    throw new RequestParserException(HttpStatusCode.BadRequest, "Missing value for parameter " + paramOfQuery);

                string key = paramOfQuery.Substring(0, j);
                // '+' becomes a space before unescaping, so an encoded "%2B" still yields a
                // literal plus. Keys are not unescaped.
                string value = Uri.UnescapeDataString(paramOfQuery.Substring(j + 1).Replace('+', ' '));

                if (req.Params.ContainsKey(key))
                    throw new RequestParserException(HttpStatusCode.BadRequest, "Duplicate parameter " + key);

                req.Params[key] = value;
            }
        }

        /// <summary>
        /// Reads one header line into the request and returns false on the blank line that ends the
        /// header block.
        /// </summary>
        private static bool ParseHeader(NetworkStream stream, HttpRequest req)
        {
            string header = ReadLine(stream);
            if (header.Length == 0)
            {
                return false;
            }

            req.HeadersImpl.AddHttpHeaderLine(header);
            return true;
        }

        /// <summary>
        /// An empty Content-Length means no body. Otherwise the body is read in chunks of at most
        /// 8192 bytes until the declared count has arrived, e.g. 10000 needs a read of up to 8192
        /// and more reads for the rest. A non-number, a negative value or an early close all become
        /// a 400 error.
        /// </summary>
        private static void ParseMessageBody(NetworkStream stream, HttpRequest req)
        {
            string contentLength = req.Headers.ContentLength;

            if (contentLength.Length == 0)
                return;

            try
            {
                int length = int.Parse(contentLength);
                if (length < 0)
                    throw new OverflowException();

                using (var content = new MemoryStream())
                {
                    // A length of zero gives an empty buffer, skips the loop and leaves an empty
                    // body array.
                    byte[] buffer = new byte[Math.Min(length, 8192)];
                    while (length > 0)
                    {
                        int read = stream.Read(buffer, 0, Math.Min(length, buffer.Length));
                        if (read == 0)
                            throw new IOException("Connection closed");
                        content.Write(buffer, 0, read);
                        length -= read;
                    }

                    req.MessageBody = content.ToArray();
                }
            }
            catch (Exception ex)
            {
                throw new RequestParserException(HttpStatusCode.BadRequest, "Invalid Content-Length=" + contentLength + ": " + ex.Message);
            }
        }
    }

    internal class RequestParserException : Exception
    {
        /// <summary>
        /// The status that HttpSession sends back when it catches this exception.
        /// </summary>
        public readonly HttpStatusCode Status;

        public RequestParserException(HttpStatusCode status, string message)
            : base(message)
        {
            this.Status = status;
        }
    }
}
