using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace ComputerVision;

static class Uploader
{
    /// <summary>
    /// A new HttpClient is created per call. EnsureSuccessStatusCode throws on a non-2xx status,
    /// and because callers don't await, that exception stays on the returned task.
    /// </summary>
    public static async Task UploadBytesAsync(byte[] data, string url)
    {
        using var httpClient = new HttpClient();

        // Create content from the byte array
        using var content = new ByteArrayContent(data);
        // The body is sent as untyped binary even though the bytes are PNG.
        content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

        // Send the PUT request
        var response = await httpClient.PutAsync(url, content);

        // Ensure the request was successful
        response.EnsureSuccessStatusCode();

        Console.WriteLine($"Upload successful: {response.StatusCode}");
    }
}
