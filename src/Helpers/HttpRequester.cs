/*
 * Performs one synchronous HTTP exchange with HttpWebRequest and packages the answer as a Result.
 * The Result holds the raw body text, a success flag taken from the status code and, on failure,
 * the status line and body as messages. The caller chooses the method, content type and
 * keep-alive, and the result type decides whether the body is also saved.
 */
using PrilaRen.Drivers.Logic;
using System.IO;
using System.Net;
using System.Text;

namespace PrilaRen.Drivers.Helpers
{
    public static class HttpRequester
    {
        /// <summary>
        /// Sends the body (none when null) and returns the answer, whatever its status; the body of
        /// the answer is written to outputFileName unless the result type is none.
        /// </summary>
        public static Result SendRequest(string url, byte[] body, ResultType resultType, string outputFileName, string method, string contentType, bool keepAlive)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            request.ContentType = contentType;
            request.KeepAlive = keepAlive;
            // With no body, the length is declared as zero and the request stream is never opened.
            request.ContentLength = body == null ? 0 : body.Length;

            if (body != null)
            {
                using (var stream = request.GetRequestStream())
                {
                    stream.Write(body, 0, body.Length);
                }
            }

            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex) when (ex.Response != null)
            {
                // HTTP error statuses arrive as a WebException carrying the response; taking that
                // response lets them be reported like any other answer. Failures with no response
                // at all, such as a refused connection or a timeout, still throw.
                response = (HttpWebResponse)ex.Response;
            }

            // The body is always decoded as UTF-8, whatever charset the response declares.
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                var result = new Result(response);
                result.ResultType = resultType;
                result.OutputString = reader.ReadToEnd();
                // Only 2xx counts as success. For example, a 404 with description "Not Found"
                // gives Success false and the messages "404 Not Found" followed by the body text.
                result.Success = (int)response.StatusCode >= 200 && (int)response.StatusCode < 300;

                if (!result.Success)
                {
                    result.Messages.Add(string.Format("{0} {1}", (int)response.StatusCode, response.StatusDescription));
                    result.Messages.Add(result.OutputString);
                }

                // The file is written as UTF-8 without a byte-order mark and replaces any existing
                // file.
                if (result.GetResultType() != null)
                    File.WriteAllText(outputFileName, result.OutputString, new UTF8Encoding(false));

                return result;
            }
        }
    }
}
