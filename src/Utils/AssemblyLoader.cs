/*
 * Loads assembly images from a byte array, a file or an HTTP address into the load context of the
 * running assembly. Every path ends in LoadFromStream, which returns null when that assembly has
 * no load context.
 */
using System.Net;
using System.Reflection;
using System.Runtime.Loader;

namespace Utils
{
    public class AssemblyLoader
    {
        public static Assembly? LoadFromBytes(byte[] bytes)
        {
            return LoadFromStream(new MemoryStream(bytes));
        }

        public static Assembly? LoadFromPath(string path)
        {
            var bytes = File.ReadAllBytes(path);
            return LoadFromBytes(bytes);
        }

        public static async Task<Assembly?> LoadFromPathAsync(string path)
        {
            var bytes = await File.ReadAllBytesAsync(path);
            return LoadFromBytes(bytes);
        }

        public static Assembly? LoadFromAddress(string address)
        {
            using var http = new HttpClient();
            // Blocks on the request and reads the body whatever the status code, unlike the async
            // variant, which returns null for anything but 200 OK.
            using var strm = http.GetAsync(address).Result.Content.ReadAsStream();
            return LoadFromStream(strm);
        }

        public static async Task<Assembly?> LoadFromAddressAsync(string address)
        {
            using var http = new HttpClient();
            using var result = await http.GetAsync(address);
            if (result.StatusCode != HttpStatusCode.OK)
                return null;
            return LoadFromStream(await result.Content.ReadAsStreamAsync());
        }

        public static Assembly? LoadFromStream(Stream stream)
        {
            return AssemblyLoadContext.GetLoadContext(Assembly.GetExecutingAssembly())?.LoadFromStream(stream);
        }
    }
}
