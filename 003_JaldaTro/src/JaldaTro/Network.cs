/*
 * Downloads a URL to a file over HttpClient, optionally with a bearer token, in a blocking form
 * and an async form. The file is written only when the response has a success status.
 */
using System;
using System.IO;
using System.Net.Cache;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace JaldaTro
{
    public static class Network
    {
        /// <summary>
        /// Runs the async download on a thread-pool thread and blocks on Result, so its
        /// continuations never need the caller's synchronization context; exceptions arrive wrapped
        /// in AggregateException.
        /// </summary>
        public static bool Download(string url, string filepath, string accessToken = null)
        {
            Task<bool> task = Task.Run(() => DownloadAsync(url, filepath, accessToken));
            return task.Result;
        }

        public static async Task<bool> DownloadAsync(string url, string filepath, string accessToken = null)
        {
            // An empty URL or the literal "NoConnection" returns false without sending a request.
            if (String.IsNullOrEmpty(url) || url == "NoConnection")
                return false;

            using (var httpClient = new HttpClient())
            {
                if (!String.IsNullOrEmpty(accessToken))
                    httpClient.DefaultRequestHeaders.Add("Authorization", "Bearer " + accessToken);
                // Network errors and invalid URIs are not caught here and propagate to the caller.
                var response = await httpClient.GetAsync(new Uri(url));

                if (response.IsSuccessStatusCode)
                {
                    // FileMode.Create replaces any existing file; a non-success status leaves the
                    // file untouched.
                    using (var fs = new FileStream(filepath, FileMode.Create))
                    {
                        await response.Content.CopyToAsync(fs);
                    }
                    return true;
                }
                return false;
            }
        }
    }
}
