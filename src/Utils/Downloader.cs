/*
 * Runs several file downloads at once and reports their combined progress. Each DownloadToLocal
 * call starts a fire-and-forget download that adds its Content-Length to Total and each written
 * chunk to Downloaded. Wait then polls every 10 ms until all started downloads have finished, or
 * rethrows a recorded exception instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace Utils;

public class Downloader(
    TimeSpan timeout = default,
    int bufferSize = 8192,
    Dictionary<string, string>? headers = null
)
{
    public Action<long, long>? onProgress;
    /// <summary>
    /// Holds the last failure from any download. Wait rethrows it, since a failed download never
    /// increments finished.
    /// </summary>
    Exception? exception = null;
    int tasks = 0,
        progressing = 0,
        finished = 0;

    public long Total { get; private set; } = 0;
    public long Downloaded { get; private set; } = 0;

    public async Task Wait()
    {
        while (finished != tasks)
        {
            if (exception != null)
            {
                throw exception;
            }
            await Task.Delay(10);
        }
    }

    public async void DownloadToLocal(string address, string saveTo)
    {
        tasks++;
        // A default timeout means 10 seconds, and each download gets its own client carrying the
        // shared headers.
        using var httpClient = new HttpClient()
        {
            Timeout = timeout == default ? TimeSpan.FromSeconds(10) : timeout,
        };

        if (headers != null)
        {
            foreach (var header in headers)
            {
                httpClient.DefaultRequestHeaders.Add(header.Key, header.Value);
            }
        }
        try
        {
            using var response = await httpClient.GetAsync(
                address,
                HttpCompletionOption.ResponseHeadersRead
            );
            response.EnsureSuccessStatusCode();
            // A missing Content-Length adds 0, so Total can end up below Downloaded.
            var total = response.Content.Headers.ContentLength ?? 0L;
            Total += total;
            progressing++;
            using var stream = await response.Content.ReadAsStreamAsync();
            long read = 0;
            var buffer = new byte[bufferSize];
            using var fileStream = new FileStream(
                saveTo,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None,
                bufferSize,
                true
            );

            while (true)
            {
                var bytesRead = await stream.ReadAsync(buffer);
                if (bytesRead == 0)
                {
                    fileStream.Close();
                    finished++;
                    break;
                }

                await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead));
                read += bytesRead;
                Downloaded += bytesRead;
                // Progress is reported only once every started download has its headers, so Total
                // covers all known lengths. For example, with two downloads, chunks of the first
                // are silent until the second responds.
                if (progressing == tasks)
                    onProgress?.Invoke(Total, Downloaded);
            }
        }
        catch (Exception e)
        {
            exception = e;
        }
    }
}
