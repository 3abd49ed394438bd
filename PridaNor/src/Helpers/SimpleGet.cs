using System.Net;

namespace PridaNor.Helpers
{
    public static class SimpleGet
    {
        /// <summary>
        /// Returns the body of a GET on url; failures throw to the caller.
        /// </summary>
        public static string Get(string url, string Logname = "PridaNor.log", string BearerToken = "")
        {
            Log.WriteLine("SimpleGet: " + url, false, 5, Logname);
            using (WebClient client = new WebClient())
            {
                if (!string.IsNullOrEmpty(BearerToken))
                {
                    client.Headers.Add("Authorization", "Bearer " + BearerToken);
                }
                return client.DownloadString(url);
            }
        }
    }
}
