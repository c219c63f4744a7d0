using System;
using System.IO;
using System.Text;

namespace Scry.Core.Diagnostics;

/// <summary>
/// Hand-builds a <c>multipart/form-data</c> body with two parts (<c>metadata</c> as a JSON string,
/// <c>blob</c> as a ZIP attachment). Done manually instead of via
/// <see cref="System.Net.Http.MultipartFormDataContent"/> so the boundary, the filenames and the
/// per-part content types are exactly what the caller passes.
/// </summary>
public static class DiagnosticMultipart
{
    /// <summary>
    /// Returns the full multipart body. Caller sets <c>Content-Type: multipart/form-data;
    /// boundary=&lt;boundary&gt;</c> on the request. <paramref name="boundary"/> must not contain
    /// spaces or other characters forbidden in a Content-Type token parameter — the caller mints
    /// a GUID-based one (see <see cref="DiagnosticUploader"/>).
    /// </summary>
    public static byte[] Build(string boundary, string metadataJson, byte[] blob, string blobFileName)
    {
        var metadataBytes = Encoding.UTF8.GetBytes(metadataJson);
        var crlf = new byte[] { (byte)'\r', (byte)'\n' };
        // The initial capacity of 256 bytes plus both payloads covers the ASCII headers, so the
        // stream usually does not grow.
        using var body = new MemoryStream(256 + metadataBytes.Length + blob.Length);

        void WriteAscii(string s)
        {
            var bytes = Encoding.ASCII.GetBytes(s);
            body.Write(bytes, 0, bytes.Length);
        }

        // Each part starts with the dash-prefixed boundary, and the CRLF written after each
        // payload comes before the next delimiter.
        WriteAscii("--" + boundary + "\r\n");
        WriteAscii("Content-Disposition: form-data; name=\"metadata\"\r\n");
        WriteAscii("Content-Type: text/plain\r\n");
        WriteAscii("\r\n");
        body.Write(metadataBytes, 0, metadataBytes.Length);
        body.Write(crlf, 0, crlf.Length);

        WriteAscii("--" + boundary + "\r\n");
        // The file name goes into the quoted header unescaped and is encoded as ASCII, so any
        // non-ASCII character in it becomes '?'.
        WriteAscii("Content-Disposition: form-data; name=\"blob\"; filename=\"" + blobFileName + "\"\r\n");
        WriteAscii("Content-Type: application/zip\r\n");
        WriteAscii("\r\n");
        body.Write(blob, 0, blob.Length);
        body.Write(crlf, 0, crlf.Length);

        // The closing delimiter ends with a trailing "--", which marks the end of the multipart
        // body.
        WriteAscii("--" + boundary + "--\r\n");

        return body.ToArray();
    }
}
