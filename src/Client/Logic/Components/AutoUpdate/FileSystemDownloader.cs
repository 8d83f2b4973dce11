/*
 * Two delegates define the completion and error events, and Download does all its work in one
 * LongThread body. That work is a scheme check, directory creation and a streamed HTTP GET into
 * the file, followed by one event. Failures never reach the caller of Download; they are logged
 * and passed to OnErrored.
 */
using System;
using System.IO;
using System.Net.Http;
using Shared.Debug;
using Shared.Utility.Thread;

namespace Shared.Client.Logic.Components.AutoUpdate
{
    public delegate void FileDownloadCompleted(string filePath);

    public delegate void FileDownloadErrored(Exception exception);

    /// <summary>
    /// Downloads an http or https URL into a file on its own thread and reports the outcome through
    /// the events (raised on that thread). https is checked against the system's trusted roots.
    /// </summary>
    public class FileSystemDownloader
    {
        public event FileDownloadCompleted OnCompleted;
        public event FileDownloadErrored OnErrored;

        public void Download(string url, string filePath)
        {
            LongThread.Run(() =>
            {
                try
                {
                    var uri = new Uri(url);
                    // Rejects schemes such as file or ftp before any request is made.
                    if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
                    {
                        throw new ArgumentException($"Not an http(s) URL: {url}");
                    }

                    // GetFullPath comes first so a bare name like "setup.bin" yields the current
                    // directory instead of an empty string.
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(filePath)));
                    // ResponseHeadersRead lets the body stream into the file instead of being
                    // buffered in memory first.
                    using (var client = new HttpClient())
                    using (var response = client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead).Result)
                    {
                        // Non-success status codes throw here and are handled by the catch.
                        response.EnsureSuccessStatusCode();
                        // File.Create overwrites any existing file at the path.
                        using (var file = File.Create(filePath))
                        {
                            response.Content.ReadAsStream().CopyTo(file);
                        }
                    }
                }
                catch (Exception e)
                {
                    // Blocking on .Result wraps failures in AggregateException, so the innermost
                    // cause is reported.
                    var error = e is AggregateException aggregate ? aggregate.GetBaseException() : e;
                    Log.Error($"Download of '{url}' failed: {error.Message}");
                    OnErrored?.Invoke(error);
                    // Returning here keeps OnCompleted from firing after an error.
                    return;
                }

                Log.Info($"Downloaded '{url}' to '{filePath}'.");
                OnCompleted?.Invoke(filePath);
            }, "Download");
        }
    }
}
