using System.Net;
using System.Text.Json;

namespace Utils
{
    public static class Helper
    {
        public static string GetWritePath(string path)
        {
            path = Godot.ProjectSettings.GlobalizePath("user://" + path);
            var dir = Path.GetDirectoryName(path)!;
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            return path;
        }

        public static byte[]? GetNetworkFile(string address)
        {
            using var http = new HttpClient();
            var result = http.GetAsync(address).Result;
            // Any status other than 200 OK, including other 2xx codes, gives null.
            if (result.StatusCode != HttpStatusCode.OK)
                return null;
            return result.Content.ReadAsByteArrayAsync().Result;
        }

        public static async Task<byte[]?> GetNetworkFileAsync(string address)
        {
            using var client = new HttpClient();
            var result = await client.GetAsync(address);
            if (result.StatusCode != HttpStatusCode.OK)
                return null;
            return await result.Content.ReadAsByteArrayAsync();
        }

        public static T? GetNetworkJson<T>(string address, string? saveTo = null)
        {
            byte[]? raw = null;
            try
            {
                // Request failures are swallowed and give default, but a JSON parse error still
                // throws.
                raw = GetNetworkFile(address);
            }
            catch (Exception) { }
            if (raw == null)
                return default;
            if (saveTo != null)
            {
                // The raw bytes are written before parsing, so the file is saved even if
                // deserialization then fails.
                using var fs = new FileStream(saveTo, FileMode.Create);
                fs.Write(raw);
                fs.Close();
            }
            return JsonSerializer.Deserialize<T>(raw);
        }

        public static async Task<T?> GetNetworkJsonAsync<T>(string address, string? saveTo = null)
        {
            // Unlike the synchronous version, request failures propagate to the caller.
            var bytes = await GetNetworkFileAsync(address);
            if (bytes == null)
                return default;
            if (saveTo != null)
            {
                using var fs = new FileStream(saveTo, FileMode.Create);
                await fs.WriteAsync(bytes);
                fs.Close();
            }
            return JsonSerializer.Deserialize<T>(bytes);
        }

        public static byte[]? GetLocalFile(string address)
        {
            if (!File.Exists(address))
                return null;
            return File.ReadAllBytes(address);
        }

        public static async Task<byte[]?> GetLocalFileAsync(string address)
        {
            if (!File.Exists(address))
                return null;
            return await File.ReadAllBytesAsync(address);
        }

        /// <summary>
        /// A missing file gives default, and invalid JSON throws from the deserializer.
        /// </summary>
        public static T? GetSavedJson<T>(string address)
        {
            var raw = GetLocalFile(address);
            if (raw == null)
                return default;

            return JsonSerializer.Deserialize<T>(raw);
        }

        public static async Task<T?> GetSavedJsonAsync<T>(string address)
        {
            var bytes = await GetLocalFileAsync(address);
            if (bytes == null)
                return default;
            return JsonSerializer.Deserialize<T>(bytes);
        }

        public static void SaveJson(string address, string json)
        {
            // FileMode.Create truncates an existing file, and Encoding.UTF8.GetBytes writes no
            // byte order mark.
            using var fs = new FileStream(address, FileMode.Create);
            fs.Write(System.Text.Encoding.UTF8.GetBytes(json));
            fs.Close();
        }

        public static async Task Download(
            string address,
            string saveTo,
            Func<long, long, bool>? onProgress = null
        )
        {
            using var httpClient = new HttpClient() { Timeout = TimeSpan.FromSeconds(10) };
            using var response = await httpClient.GetAsync(
                address,
                HttpCompletionOption.ResponseHeadersRead
            );

            response.EnsureSuccessStatusCode();
            // Without a Content-Length header, total reaches onProgress as 0.
            var total = response.Content.Headers.ContentLength ?? 0L;
            using var stream = await response.Content.ReadAsStreamAsync();
            long read = 0;
            int bufferSize = 8192;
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
                    // The end-of-stream call repeats the final count: a 20000-byte body read in
                    // full 8192-byte chunks reports 8192, 16384 and 20000, then 20000 again.
                    if (onProgress != null && onProgress(total, read))
                    {
                        // Returning true from onProgress cancels, and the partly written file
                        // stays on disk.
                        throw new OperationCanceledException();
                    }
                    break;
                }

                await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead));
                read += bytesRead;
                if (onProgress != null && onProgress(total, read))
                {
                    throw new OperationCanceledException();
                }
            }
        }
    }
}
