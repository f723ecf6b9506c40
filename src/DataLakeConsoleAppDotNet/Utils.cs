/*
 * Shared helpers for the console host. They cover a tokenizer and a parser that pairs tokens into
 * -key value switches, a user-agent string built from the session id, a URL opener with per-OS
 * fallbacks, a byte-to-hex formatter, and a small synchronous HTTP client. s_sessionId and
 * DatalakeLocalHost.OS are static state read at call time, so changes affect only later calls.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;

namespace DataLakeConsoleAppDotNet
{
    class Utils
    {
        internal static string s_machineId = null;
        internal static string s_sessionId = null;
        /// <summary>
        /// When s_sessionId is set, the fixed agent name gets -SessionId- and the id appended.
        /// UserAgentPrefix then adds -DotnetCore- after it, and UserAgentSuffix puts it after a
        /// dash.
        /// </summary>
        private static string getUserAgent()
        {
            if(s_sessionId == null)
            {
                return "DataLakeConsoleAppForJava";
            }
            else
            {
                return "DataLakeConsoleAppForJava" + "-SessionId-" + s_sessionId;
            }
        }

        public static bool IsKonaUrl(string url)
        {
            var pattern = new Regex("^(mafs://|adl://|wasb://|swebhdfs://)");
            return pattern.IsMatch(url);
        }

        public static string UserAgentPrefix { get { return getUserAgent() + " -DotnetCore- "; } }

        public static string UserAgentSuffix { get { return " - " + getUserAgent(); } }

        public static void OpenUrl(string url)
        {
            try
            {
                // When starting the URL directly throws, the catch picks a launcher from
                // DatalakeLocalHost.OS: cmd start on values beginning with win, xdg-open on linux,
                // open on darwin.
                Process.Start(url);
            }
            catch
            {
                if (DatalakeLocalHost.OS.StartsWith("win"))
                {
                    // cmd treats an unescaped & as a command separator, so a query like a=1&b=2
                    // would be cut short. Writing ^& passes the ampersand through to start.
                    url = url.Replace("&", "^&");
                    Process.Start(new ProcessStartInfo("cmd", string.Format("/c start {0}", url)) { CreateNoWindow = true });
                }
                else if (DatalakeLocalHost.OS.Equals("linux"))
                {
                    Process.Start("xdg-open", url);
                }
                else if (DatalakeLocalHost.OS.Equals("darwin"))
                {
                    Process.Start("open", url);
                }
                else throw;
            }
        }

        /// <summary>
        /// Splits on whitespace, keeping a token wrapped in double quotes whole and dropping its
        /// quotes, so "a b" c gives [a b, c]. An empty pair of quotes yields an empty token. An
        /// unclosed quote, a quote inside an unquoted token, or a closing quote followed by
        /// anything but whitespace throws ArgumentException. The rest of the text from the token
        /// start is passed as its parameter name.
        /// </summary>
        internal static string[] ParseArguments(string text)
        {
            var ret = new List<string>();
            if (text != null && text.Length > 0)
            {
                text = text.Trim();
                if (text.Length > 0)
                {
                    int start = 0;
                    int length = 0;
                    bool hasQuotationMark = false;
                    for (int i = 0; i < text.Length; )
                    {
                        if (text[i] == '\"')
                        {
                            i++;
                            start = i;
                            hasQuotationMark = true;
                        }

                        while (i < text.Length)
                        {
                            if (hasQuotationMark)
                            {
                                if (text[i] == '\"')
                                    break;
                            }
                            else
                            {
                                if (Char.IsWhiteSpace(text[i]))
                                    break;

                                if (text[i] == '\"' && length > 0)
                                    throw new ArgumentException("Quotation Mark", text.Substring(start));
                            }

                            i++;
                            length++;
                        }

                        // Reaching the end while still inside quotes means no closing quote was
                        // found.
                        if (i == text.Length)
                        {
                            if (hasQuotationMark)
                                throw new ArgumentException("Quotation Mark", text.Substring(start));

                            ret.Add(text.Substring(start, length));
                        }
                        else if (hasQuotationMark)
                        {
                            ret.Add(text.Substring(start, length));

                            // Steps past the closing quote, which must be followed by whitespace
                            // or the end of the text.
                            i++;
                            if (i < text.Length && !Char.IsWhiteSpace(text[i]))
                                throw new ArgumentException("Quotation Mark", text.Substring(start));

                            hasQuotationMark = false;
                        }
                        else
                        {
                            ret.Add(text.Substring(start, length));
                        }

                        while (i < text.Length && Char.IsWhiteSpace(text[i]))
                        {
                            i++;
                        }

                        // start and length are reset after the whitespace skip, so the next token
                        // begins at its first character.
                        length = 0;
                        start = i;
                    }
                }
            }

            return ret.ToArray();
        }

        internal static string ToHexString(byte[] fileContent, int offset, int length, bool with0XHeader = true)
        {
            // An empty array, or a range running past the end, returns just the header or an empty
            // string instead of throwing. For example, offset 2 and length 3 on a 4-byte array
            // does this.
            if (fileContent.Length == 0 || offset + length > fileContent.Length)
            {
                return with0XHeader ? "0x" : string.Empty;
            }

            var hex = new StringBuilder(fileContent.Length * 2 + (with0XHeader ? 2 : 0));
            var s = BitConverter.ToString(fileContent, offset, length);

            if (with0XHeader) hex.Append("0x");

            // BitConverter writes uppercase byte pairs joined by dashes, such as 0A-FF, and
            // dropping the dashes yields 0x0AFF.
            foreach (var c in s)
            {
                if (c != '-') hex.Append(c);
            }

            return hex.ToString();
        }

        /// <summary>
        /// Pairs each -key with the next token unless that token also starts with a dash or none
        /// follows; in that case the key gets true. For example, -port 8080 -verbose -action exit
        /// gives port=8080, verbose=true, action=exit. A value that itself starts with a dash, such
        /// as -5, is read as a new key. Repeated keys accumulate in the collection.
        /// </summary>
        internal static string GetArgumentsFromCommandline(string commandLine, out NameValueCollection args)
        {
            try
            {
                args = new NameValueCollection();
                string[] arguments = Utils.ParseArguments(commandLine);
                for (int i = 0; i < arguments.Length; ++i)
                {
                    if (arguments[i][0] == '-')
                    {
                        string key = arguments[i].Substring(1);
                        if (i < (arguments.Length - 1) && arguments[i + 1][0] != '-')
                        {
                            args.Add(key, arguments[i + 1]);
                            ++i;
                        }
                        else
                        {
                            args.Add(key, "true");
                        }
                    }
                    else
                    {
                        // A token not introduced by a key stops parsing and returns a message.
                        // args then holds the pairs read so far rather than null.
                        return ("Unexpected parameter : " + arguments[i]);

                    }
                }
            }
            catch (Exception)
            {

                // Any exception, such as indexing the first character of an empty token or a quote
                // error from ParseArguments, yields a null collection and a generic message.
                // Success returns null.
                args = null;
                return ("Invalid command");
            }
            return null;
        }
        internal static string GetAggregatedExceptionMessage(AggregateException ae)
        {
            var aeMsg = string.Empty;
            foreach (var e in ae.InnerExceptions)
            {

                // Messages are joined with no separator, and an aggregate with no inner exceptions
                // yields an empty string.
                aeMsg += e.Message;
            }
            return aeMsg;
        }
        internal static int PostCommand(string parameters, string uri, out string result)
        {
            result = null;
            // Sends parameters as the POST body and hands the response text back through result.
            // The status code is returned for error replies as well.
            int responseStatusCode = RaiseRequest(uri, "POST", parameters, out result);
            return responseStatusCode;
        }

        /// <summary>
        /// Returns the status code even for error responses, reading their body. A failure with no
        /// response (e.g. connection refused) throws its WebException.
        /// </summary>
        internal static int RaiseRequest(string requestUri, string method, string body, out string outputs, Encoding encoding = null, bool keepAlive = false)
        {
            if (string.IsNullOrWhiteSpace(requestUri) || string.IsNullOrWhiteSpace(method))
            {
                throw new ArgumentNullException();
            }
            HttpWebRequest httpRequest = (HttpWebRequest)WebRequest.Create(requestUri);
            httpRequest.Method = method;

            httpRequest.KeepAlive = keepAlive;

            if (encoding == null)
                encoding = Encoding.UTF8;

            if (body != null)
            {
                // ContentLength is the encoded byte count, not the character count, so with UTF-8
                // a 3-character body containing é sends 4 bytes.
                byte[] bodyBuffer = encoding.GetBytes(body);

                httpRequest.ContentLength = bodyBuffer.Length;
                Stream reqStream = httpRequest.GetRequestStream();
                reqStream.Write(bodyBuffer, 0, bodyBuffer.Length);
                reqStream.Close();
            }
            else if (method == "POST")
            {
                // A POST without a body still declares a zero length explicitly.
                httpRequest.ContentLength = 0;
            }

            HttpWebResponse response = null;

            try
            {
                response = httpRequest.GetResponse() as HttpWebResponse;
            }
            catch (WebException wex)
            {
                // HTTP error statuses arrive as a WebException that carries the response, and that
                // response is then read like a success.
                response = wex.Response as HttpWebResponse;
                if (response == null)
                {
                    throw;
                }
            }

            // The reply is decoded with the same encoding used for the request, UTF-8 by default.
            using (TextReader tr = new StreamReader(response.GetResponseStream(), encoding))
            {
                outputs = tr.ReadToEnd();
            }
            return (int)response.StatusCode;
        }

    }
}
