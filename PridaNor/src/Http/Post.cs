/*
 * Sends text to the remote API over HttpClient. PostMessage chooses a bearer token, strips
 * characters, and builds the request from the URL and the SyncOptions PostCompressed registry
 * flag. It returns a (status, body) pair, with "OK" when the body mentions "success". PostString
 * wraps a message in a one-entry JSON data array of type Info and posts it to the fixed officeinfo
 * endpoint. Request failures are logged and returned as strings rather than thrown.
 */
using Newtonsoft.Json;
using PridaNor.Helpers;
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace PridaNor.Http
{
    public static class Post
    {
        /// <summary>
        /// Returns ("Error", ...) when no token is found or header setup fails, and ("OK", body)
        /// when the body contains "success" in any letter case. Otherwise it returns the status
        /// name, for example "BadRequest", with the body. An exception message is appended when the
        /// body isn't JSON that fits WelfareCheck.Data.
        /// </summary>
        public static async Task<(string, string)> PostMessage(
             string url,
             string Message,
             string Token = "",
             string Logname = "PridaNor.log")
        {
            // The outer catch returns these placeholders as the status when the request fails
            // before any response arrives.
            string StatusCode = "InitialValue";
            string responseString = "InitialValue";
            // An empty Token argument means the token is looked up through BasicInfo.GetToken.
            // Apird URLs ignore Token in any case and read their own registry value below.
            if (Token == "")
            {
                Token = BasicInfo.GetToken();
                if (Token == "")
                {
                    Log.WriteLine("PridaNor -> PostMessage: Error PostMessage, no BearerToken found.");
                    return ("Error", "PostMessage");
                }
            }
            try
            {
                // This handler decompresses gzip or deflate replies before ReadAsStringAsync sees
                // them, and the HttpClient built from it disposes it.
                HttpClientHandler handler = new HttpClientHandler
                {
                    AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate
                };

                // Every run of characters outside U+001F–U+007F is removed, which drops non-ASCII
                // letters and control characters such as tab and newline. For example, "Café\n"
                // becomes "Caf".
                Message = Regex.Replace(Message, @"[^\u001F-\u007F]+", string.Empty);

                // This content is built before branching because the uncompressed send posts it.
                // Its content type stays the StringContent default unless the last branch below
                // replaces it.
                StringContent jsonContent = new StringContent(Message);

                byte[] bytes = null;
                HttpContent metaDataContent = null;
                using (HttpClient client = new HttpClient(handler))
                {
                    try
                    {
                        // The URL checks run in order, so a URL holding both "apird" and "callpop"
                        // takes the apird branch. The apird branch sends uncompressed UTF-8 bytes
                        // labelled Content-Type gzip, authorized by the Settings APIToken registry
                        // value. A callpop URL adds no Authorization header and changes neither
                        // content.
                        if (url.Contains("apird"))
                        {
                            client.DefaultRequestHeaders.Add("Authorization", "Bearer " + PridaNor.Helpers.RegistryUtils.GetValue("Settings", "APIToken", "PridaNor.log"));
                            bytes = Encoding.UTF8.GetBytes(Message);
                            metaDataContent = new ByteArrayContent(bytes);
                            metaDataContent.Headers.TryAddWithoutValidation("Content-Type", "gzip");
                        }
                        else if (url.Contains("callpop"))
                        {
                        }
                        else
                        {
                            // The body that is actually posted is chosen by a second read of
                            // PostCompressed below, not by this branch. When the flag is "true",
                            // metaDataContent is sent, and it is null if the branch taken did not
                            // set it. Otherwise jsonContent is sent.
                            if (RegistryUtils.GetValue("SyncOptions", "PostCompressed", "PridaNor.log") == "true")
                            {
                                client.DefaultRequestHeaders.Add("Authorization", "Bearer " + Token);

                                // Accept-Encoding gzip asks for a compressed reply, which the
                                // handler's AutomaticDecompression expands.
                                client.DefaultRequestHeaders.AcceptEncoding.Add(
                                new StringWithQualityHeaderValue("gzip"));

                                // Compression.Compress writes raw Deflate output, and the lines
                                // below label that content gzip in both Content-Encoding and
                                // Content-Type.
                                bytes = Compression.Compress(new MemoryStream(Encoding.UTF8.GetBytes(Message)));

                                metaDataContent = new ByteArrayContent(bytes);
                                metaDataContent.Headers.ContentEncoding.Add("gzip");
                                metaDataContent.Headers.TryAddWithoutValidation("Content-Type", "gzip");
                            }
                            else
                            {
                                jsonContent.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                                client.DefaultRequestHeaders.Add("Authorization", "Bearer " + Token);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Only failures while setting headers or compressing reach this catch, so
                        // no request has been sent yet.
                        Log.WriteLine("PridaNor -> PostMessage: Error creating http client split: " + ex.Message, false, 5, Logname);
                        return ("Error", "Error creating http client split: " + ex.Message);
                    }

                    // The registry value is read again here rather than reused from the branch
                    // above.
                    if (RegistryUtils.GetValue("SyncOptions", "PostCompressed", "PridaNor.log") == "true")
                    {
                        using (HttpResponseMessage response = await client.PostAsync(url, metaDataContent))
                        {
                            StatusCode = response.StatusCode.ToString();
                            responseString = await response.Content.ReadAsStringAsync();
                            // These catches cover only the body checks. A failure of PostAsync
                            // itself or of reading the content goes to the outer catch.
                            try
                            {
                                // This is a case-insensitive substring test, so any body
                                // containing "success" anywhere, including "unsuccessful", gives
                                // "OK" whatever the HTTP status.
                                if (responseString.ToLower().Contains("success"))
                                {
                                    return ("OK", responseString);
                                }
                                else
                                {
                                    try
                                    {
                                        // The result is discarded. The call only tests whether the
                                        // body parses as WelfareCheck.Data, so an HTML error page
                                        // throws and its exception text is appended to the
                                        // returned body.
                                        JsonConvert.DeserializeObject<ProcessManagement.WelfareCheck.Data>(responseString);
                                    }
                                    catch (Exception ex)
                                    {
                                        Log.WriteLine("PridaNor -> PostMessage: Error - var deserializedResponse. Posting Compressed. Error: " + ex.Message, true, 3, "PridaNor.log");
                                        Log.WriteLine("PridaNor -> PostMessage: Posting Compressed metaDataContent: " + metaDataContent.ToString(), true, 3, "PridaNor.log");
                                        return (StatusCode, responseString + "\n" + ex.Message);
                                    }

                                    return (StatusCode, responseString);
                                }
                            }
                            catch (System.Net.WebException e)
                            {
                                Log.WriteLine("PridaNor -> PostMessage: client.PostAsync WebException. Posting Compressed. Error: " + e.Message, true, 3, "PridaNor.log");
                                return (StatusCode, responseString + "\n" + e.Message);
                            }
                            catch (Exception ex)
                            {
                                Log.WriteLine("PridaNor -> PostMessage: client.PostAsync Exception. Posting Compressed. Error: " + ex.Message, true, 3, "PridaNor.log");
                                return (StatusCode, responseString + "\n" + ex.Message);
                            }
                        }
                    }
                    else
                    {
                        // The uncompressed send posts jsonContent, which carries an
                        // application/json content type only on the default URL branch.
                        using (HttpResponseMessage response = await client.PostAsync(url, jsonContent))
                        {
                            StatusCode = response.StatusCode.ToString();
                            responseString = await response.Content.ReadAsStringAsync();
                            try
                            {
                                if (responseString.ToLower().Contains("success"))
                                {
                                    return ("OK", responseString);
                                }
                                else
                                {
                                    try
                                    {
                                        JsonConvert.DeserializeObject<ProcessManagement.WelfareCheck.Data>(responseString);
                                    }
                                    catch (Exception ex)
                                    {
                                        // Failures in these diagnostic writes are caught,
                                        // including the blocking .Result read of jsonContent, so
                                        // the parse error below is still returned.
                                        try
                                        {
                                            Log.WriteLine("PridaNor -> PostMessage: Error - var deserializedResponse. Posting Uncompressed. Error: " + ex.Message + "\n" + responseString, false, 3, "PridaNor.log");
                                            Log.WriteLine("PridaNor -> PostMessage: Posting Uncompressed jsonContent: " + jsonContent.ReadAsStringAsync().Result, false, 3, "PridaNor.log");
                                            Log.WriteLine("PridaNor -> PostMessage: Posting Uncompressed Message: " + Message, false, 3, "PridaNor.log");
                                        }
                                        catch (Exception ex2)
                                        {
                                            Log.WriteLine("PridaNor -> PostMessage: try try try...\n Error: " + ex2.Message, true, 3, "PridaNor.log");
                                        }
                                        return (StatusCode, responseString + "\n" + ex.Message);
                                    }

                                    return (StatusCode, responseString);
                                }
                            }
                            catch (System.Net.WebException e)
                            {
                                Log.WriteLine("PridaNor -> PostMessage: client.PostAsync WebException. Posting Uncompressed. Error: " + e.Message, true, 3, "PridaNor.log");
                                // This return does not append the exception message, unlike the
                                // other error returns.
                                return (StatusCode, responseString);
                            }
                            catch (Exception ex)
                            {
                                Log.WriteLine("PridaNor -> PostMessage: client.PostAsync Exception. Posting Uncompressed. Error: " + ex.Message, true, 3, "PridaNor.log");
                                return (StatusCode, responseString + "\n" + ex.Message);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Network errors, timeouts and content-read failures land here, and the whole
                // Message is logged. The status is the last one set, which is "InitialValue" if no
                // response arrived.
                Log.WriteLine("PridaNor -> PostMessage: Had a problem posting data: " + ex.Message + "\nIncoming Data was: " + Message, false, 5, Logname);
                return (StatusCode, "Had a problem posting data: " + ex.Message);
            }
        }



        /// <summary>
        /// Logs the raw message first. It returns the response body whatever the HTTP status,
        /// "Error" when no token exists, or "Error PostString:" plus the exception text on failure.
        /// </summary>
        public static async Task<string> PostString(string Message)
        {
            Log.WriteLine(Message, true);
            string Token = BasicInfo.GetToken();
            if (Token == "")
            {
                Log.WriteLine("PridaNor -> PostString: Error Posting String, no BearerToken found.");
                return "Error";
            }
            // Serializing a string gives a quoted, escaped JSON literal, so He said "hi" becomes
            // "He said \"hi\"" and can be spliced into the template as a value.
            var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
            var jsonData = serializer.Serialize(Message);
            try
            {
                Message =
                       @"{
                              ""data"": [
                                {
                                   ""Message"": " + jsonData + @",
                                   ""type"": ""Info""
                                }
                              ]
                            }";

                // Parsing and then reserializing turns the indented template into compact JSON. It
                // throws into the catch if the result is not valid JSON.
                dynamic parsedJson = JsonConvert.DeserializeObject(Message);
                Message = JsonConvert.SerializeObject(parsedJson);

                using (HttpClient client = new HttpClient())
                {
                    string message = "";
                    var url = "https://www.garlevan.com/api/connector/officeinfo";
                    client.DefaultRequestHeaders.Add("Authorization", "Bearer " + Token);
                    using (StringContent jsonContent = new StringContent(Message))
                    {
                        jsonContent.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                        using (var response = await client.PostAsync(url, jsonContent))
                        {
                            message = await response.Content.ReadAsStringAsync();
                        }
                    }

                    return message;
                }
            }
            catch (Exception ex)
            {
                // Message may hold the built JSON rather than the caller's text by this point,
                // depending on where the failure happened.
                Log.WriteLine("PridaNor -> PostString: Had a problem posting String: " + ex.Message, true);
                Log.WriteLine("PridaNor -> PostString: String Value: " + Message, true);
                Log.WriteLine("PridaNor -> PostString: jsonData Value: " + jsonData, true);
                return "Error PostString:\n" + ex.Message;
            }
        }

    }
}
