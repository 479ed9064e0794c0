// Stand-in for Unity's upload handlers, CertificateHandler and multipart form sections
// (UnityEngine.Networking): they hold the request body and build a real multipart/form-data body.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine.Networking
{
    public abstract class UploadHandler : IDisposable
    {
        public byte[] data { get; protected set; }
        public string contentType { get; set; }
        /// <summary>
        /// Dispose does nothing in this stub, as the data is a managed array; Unity's UploadHandler
        /// releases its native buffer here.
        /// </summary>
        public virtual void Dispose() { }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { this.data = data; }
    }

    /// <summary>
    /// Certificate checks are made by .NET's own TLS here; the handler is kept so a subclass's
    /// ValidateCertificate can still be called.
    /// </summary>
    public class CertificateHandler : IDisposable
    {
        protected virtual bool ValidateCertificate(byte[] certificateData) => false;
        public void Dispose() { }
    }

    public interface IMultipartFormSection
    {
        string sectionName { get; }
        byte[] sectionData { get; }
        string fileName { get; }
        string contentType { get; }
    }

    public class MultipartFormFileSection : IMultipartFormSection
    {
        public string sectionName { get; }
        public byte[] sectionData { get; }
        public string fileName { get; }
        public string contentType { get; }

        public MultipartFormFileSection(string name, byte[] data, string fileName, string contentType)
        {
            sectionName = name ?? "file"; sectionData = data;
            this.fileName = string.IsNullOrEmpty(fileName) ? "file.dat" : fileName;
            this.contentType = string.IsNullOrEmpty(contentType) ? "application/octet-stream" : contentType;
        }
    }

    /// <summary>Writes multipart/form-data bodies (RFC 7578). Not a Unity API.</summary>
    internal static class MultipartBody
    {
        public static byte[] Build(IEnumerable<IMultipartFormSection> sections, string boundary)
        {
            var ms = new MemoryStream();
            void W(string s) { var b = Encoding.UTF8.GetBytes(s); ms.Write(b, 0, b.Length); }
            if (sections != null)
                foreach (var s in sections)
                {
                    W("--" + boundary + "\r\n");
                    string disp = "Content-Disposition: form-data";
                    if (s.sectionName != null) disp += "; name=\"" + s.sectionName + "\"";
                    if (s.fileName != null) disp += "; filename=\"" + s.fileName + "\"";
                    W(disp + "\r\n");
                    if (!string.IsNullOrEmpty(s.contentType)) W("Content-Type: " + s.contentType + "\r\n");
                    W("\r\n");
                    var d = s.sectionData ?? new byte[0];
                    ms.Write(d, 0, d.Length);
                    W("\r\n");
                }
            W("--" + boundary + "--\r\n");
            return ms.ToArray();
        }
    }
}
