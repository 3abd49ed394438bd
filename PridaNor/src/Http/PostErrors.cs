/*
 * Error-reporting helpers. BuildAndPostErrorMessage wraps an error in a one-entry JSON data array
 * tagged with the PMS name and hands it to Log.WriteAndTestPost. When that succeeds and a bearer
 * token is given, it also starts a post to the logs endpoint through Post.PostMessage. When it
 * fails, the caller is blocked for 200 seconds. GetHTTPResponse reads the body from a
 * WebException's response, decompressing gzip or deflate, and turns two known server messages into
 * sleeps and fixed return values.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Threading;

namespace PridaNor.Http
{
    internal class PostErrors
    {
        /// <summary>
        /// Returns "" in every case except for messages mentioning the unknown 'priority' column.
        /// Those return null and are neither logged nor posted. A null Message throws inside the
        /// try, is logged, and leads to the 200-second sleep.
        /// </summary>
        public static string BuildAndPostErrorMessage(string Message, string page = "noPage", string details = "GeneralDetails", string extraDetails = "extraDetails", string ErrorType = "GeneralError", string BearerToken = "", string destinationLog = "GarleVanService.log")
        {
            var success = false;
            var errorMessage = "BuildAndPostErrorMessage default message";
            try
            {
                if (Message.Contains("Unknown column 'priority'"))
                {
                    return null;
                }

                var pms = BasicInfo.GetPMS();
                // Message and extraDetails pass through JsonConvert.ToString, which quotes and
                // escapes them. The pms value, ErrorType, page and details are placed between
                // quotes as they are, so they need to be free of quotes and backslashes for the
                // result to stay valid JSON.
                errorMessage = "{\"data\":[{\"Software\":\"" + pms + "\",\"ErrorType\":\"" + ErrorType
                                                          + "\",\"Error\":" + Newtonsoft.Json.JsonConvert.ToString(Message) + ",\"Page\":\"" + page
                                                          + "\",\"Details\":\"" + details + "\",\"ExtraDetails\":" + Newtonsoft.Json.JsonConvert.ToString(extraDetails) + "}]}";

                success = Log.WriteAndTestPost(errorMessage, true, destinationLog);
            }
            catch (Exception ex)
            {
                Log.WriteLine(DateTime.Now + " [Error] Error BuildAndPostErrorMessage: " + ex.Message, true, 9, destinationLog);
            }

            if (success)
            {
                try
                {
                    if (!string.IsNullOrEmpty(BearerToken))
                    {
                        // PostMessage is not awaited. The call returns at its first pending await,
                        // its result is ignored, and exceptions inside the task never reach the
                        // catch below.
                        Post.PostMessage("https://www.garlevan.com/api/logs", errorMessage, BearerToken, "PridaNor.log");
                    }
                }
                catch
                {
                    Log.WriteLine(DateTime.Now + " [Error] Error posting error to server: Check network connection", true, 9, destinationLog);
                }
            }
            else
            {
                // 200000 ms is 200 seconds. This runs whenever WriteAndTestPost returned false or
                // the block above threw.
                Thread.Sleep(200000);
            }

            return "";
        }

        /// <summary>
        /// Returns the response body text, "" or "Error" for the 'slug' message depending on the
        /// token, a fixed text for the failed-stream message, or "Error" when reading fails. A null
        /// e.Response also gives "Error", because StatusCode then throws into the outer catch.
        /// </summary>
        public static string GetHTTPResponse(WebException e, string BearerToken = "", string destinationLog = "GarleVanService.log")
        {
            string response = "";
            try
            {
                using (WebResponse webResponse = e.Response)
                {
                    // A response that isn't an HttpWebResponse makes this cast throw, and the
                    // outer catch then returns "Error".
                    HttpWebResponse httpResponse = (HttpWebResponse)webResponse;
                    Log.WriteLine("Error code: " + httpResponse.StatusCode, false);
                    try
                    {
                        using (Stream stream = webResponse.GetResponseStream())
                        using (StreamReader reader = new StreamReader(stream))
                        {
                            try
                            {
                                // The body is read through a second GetResponseStream call on the
                                // same response rather than through the reader opened above. That
                                // stream is wrapped for decompression when Content-Encoding names
                                // gzip or deflate.
                                Stream respStream = httpResponse.GetResponseStream();
                                if (httpResponse.ContentEncoding.ToLower().Contains("gzip"))
                                    respStream = new System.IO.Compression.GZipStream(respStream, System.IO.Compression.CompressionMode.Decompress);
                                else if (httpResponse.ContentEncoding.ToLower().Contains("deflate"))
                                    respStream = new System.IO.Compression.DeflateStream(respStream, System.IO.Compression.CompressionMode.Decompress);

                                // The body is decoded with Encoding.Default, not with a charset
                                // taken from the response.
                                response = new StreamReader(respStream, Encoding.Default).ReadToEnd();

                                // The phrase may appear anywhere in the body. Without a token, the
                                // caller waits 30 seconds and gets "Error". With a token, it gets
                                // "" at once.
                                if (response.Contains("Trying to get property 'slug' of non-object"))
                                {
                                    Log.WriteLine("Connector version not set, rechecking assigned_write", false, 1, "PridaNor.log");
                                    if (string.IsNullOrEmpty(BearerToken))
                                    {
                                        Thread.Sleep(30000);
                                        return "Error";
                                    }
                                    return "";
                                }

                                if (response.Contains("could not be opened: failed to open stream"))
                                {
                                    Log.WriteLine("Laravel Log error, sleep", false, 1, "PridaNor.log");
                                    // 300000 ms blocks the calling thread for five minutes before
                                    // returning.
                                    Thread.Sleep(300000);
                                    return "Laravel Log error, sleep";
                                }
                            }
                            catch (Exception ex)
                            {
                                Log.WriteLine("Failed GetHTTPResponse inner: " + ex.Message, true, 5, destinationLog);
                                return "Error";
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.WriteLine("Failed catchReader: " + ex.Message, true, 5, destinationLog);
                        return "Error";
                    }
                }

                return response;
            }
            catch (Exception ex)
            {
                Log.WriteLine("Failed GetHTTPResponse : " + ex.Message + "\nReturned response was:\n" + response, true, 5, destinationLog);
                return "Error";
            }
        }
    }
}
