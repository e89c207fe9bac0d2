// Stand-in for the Unity engine: the download and upload handlers of UnityWebRequest (buffer, file,
// texture, script) and WWWForm (url-encoded, or multipart/form-data once it holds binary data).
// Download handlers receive each chunk on the main thread while the request runs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace UnityEngine.Networking
{
    public abstract class DownloadHandler : IDisposable
    {
        internal string _error;

        public byte[] data => GetData();
        public string text => GetText();
        public bool isDone { get; private set; }

        protected virtual byte[] GetData() => null;
        protected virtual string GetText()
        {
            byte[] d = GetData();
            return d == null ? "" : Encoding.UTF8.GetString(d);
        }
        protected virtual bool ReceiveData(byte[] data, int dataLength) => true;
        protected virtual void ReceiveContentLengthHeader(ulong contentLength) { }
        protected virtual void CompleteContent() { }
        protected virtual float GetProgress() => 0f;
        public virtual void Dispose() { }

        internal virtual bool ReceiveInternal(byte[] chunk) => ReceiveData(chunk, chunk.Length);
        internal void ReceiveContentLengthInternal(ulong length) => ReceiveContentLengthHeader(length);
        internal void CompleteInternal() { CompleteContent(); isDone = true; }
        internal virtual void AbortInternal() { isDone = true; }
        internal float GetProgressInternal() => GetProgress();
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
        readonly MemoryStream _buffer = new MemoryStream();
        protected override byte[] GetData() => _buffer.ToArray();
        protected override bool ReceiveData(byte[] data, int dataLength) { _buffer.Write(data, 0, dataLength); return true; }
    }

    public sealed class DownloadHandlerFile : DownloadHandler
    {
        readonly string _path;
        FileStream _file;

        public DownloadHandlerFile(string path) { _path = path; }

        FileStream Open()
        {
            if (_file == null)
            {
                string dir = Path.GetDirectoryName(Path.GetFullPath(_path));
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                _file = new FileStream(_path, FileMode.Create, FileAccess.Write);
            }
            return _file;
        }

        protected override bool ReceiveData(byte[] data, int dataLength) { Open().Write(data, 0, dataLength); return true; }
        protected override void CompleteContent() { Open(); Close(); }
        /// <summary>
        /// Only text throws here: data falls through to the base GetData and gives null, whereas
        /// Unity's DownloadHandlerFile throws NotSupportedException for data as well.
        /// </summary>
        protected override string GetText() => throw new NotSupportedException("Raw data access is not supported");
        internal override void AbortInternal() { Close(); base.AbortInternal(); }
        public override void Dispose() => Close();
        void Close() { _file?.Dispose(); _file = null; }
    }

    public sealed class DownloadHandlerTexture : DownloadHandler
    {
        readonly MemoryStream _buffer = new MemoryStream();
        Texture2D _texture;

        public DownloadHandlerTexture() { }
        /// <summary>
        /// The readable flag is ignored, and the texture is built by Png.ToTexture whatever is
        /// passed, while in Unity a false value makes the texture unreadable from scripts.
        /// </summary>
        public DownloadHandlerTexture(bool readable) { }

        public Texture2D texture => _texture;

        public static Texture2D GetContent(UnityWebRequest www) =>
            (www.downloadHandler as DownloadHandlerTexture)?.texture
            ?? throw new InvalidOperationException("The UnityWebRequest has no DownloadHandlerTexture");

        protected override byte[] GetData() => _buffer.ToArray();
        protected override bool ReceiveData(byte[] data, int dataLength) { _buffer.Write(data, 0, dataLength); return true; }
        protected override string GetText() => throw new NotSupportedException("Raw data access is not supported");
        protected override void CompleteContent()
        {
            _texture = Png.ToTexture(_buffer.ToArray());
            if (_texture == null) _error = "Failed to decode the downloaded texture";
        }
    }

    /// <summary>Base of handlers written by scripts: ReceiveData gets each chunk while the request runs.</summary>
    public class DownloadHandlerScript : DownloadHandler
    {
        readonly byte[] _preallocated;

        public DownloadHandlerScript() { }
        public DownloadHandlerScript(byte[] preallocatedBuffer)
        {
            if (preallocatedBuffer == null || preallocatedBuffer.Length == 0) throw new ArgumentException("Cannot create a preallocated-buffer DownloadHandlerScript backed by a null or zero-length array");
            _preallocated = preallocatedBuffer;
        }

        internal override bool ReceiveInternal(byte[] chunk)
        {
            if (_preallocated == null) return ReceiveData(chunk, chunk.Length);
            for (int offset = 0; offset < chunk.Length; offset += _preallocated.Length)
            {
                int n = Math.Min(_preallocated.Length, chunk.Length - offset);
                Buffer.BlockCopy(chunk, offset, _preallocated, 0, n);
                if (!ReceiveData(_preallocated, n)) return false;
            }
            return true;
        }
    }

    public abstract class UploadHandler : IDisposable
    {
        internal byte[] _data;
        public byte[] data => _data;
        public string contentType { get; set; }
        /// <summary>
        /// Always 0 in this stub; Unity's UploadHandler reports how much of the body has been sent,
        /// from 0 to 1.
        /// </summary>
        public float progress => 0f;
        public virtual void Dispose() { }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { _data = data; }
    }
}

namespace UnityEngine
{
    public class WWWForm
    {
        readonly List<(string name, byte[] value, string fileName, string mimeType)> _fields = new List<(string, byte[], string, string)>();
        readonly string _boundary;
        bool _multipart;

        public WWWForm()
        {
            var chars = new char[40];
            var rng = new System.Random();
            for (int i = 0; i < chars.Length; i++) chars[i] = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz"[rng.Next(62)];
            _boundary = new string(chars);
        }

        public void AddField(string fieldName, string value) => _fields.Add((fieldName, Encoding.UTF8.GetBytes(value ?? ""), null, null));
        public void AddField(string fieldName, int i) => AddField(fieldName, i.ToString());

        public void AddBinaryData(string fieldName, byte[] contents, string fileName = null, string mimeType = null)
        {
            _multipart = true;
            _fields.Add((fieldName, contents ?? new byte[0], fileName ?? fieldName + ".dat", mimeType ?? "application/octet-stream"));
        }

        public Dictionary<string, string> headers => new Dictionary<string, string>
        {
            ["Content-Type"] = _multipart ? "multipart/form-data; boundary=" + _boundary : "application/x-www-form-urlencoded"
        };

        public byte[] data
        {
            get
            {
                var ms = new MemoryStream();
                void Write(string s) { byte[] b = Encoding.UTF8.GetBytes(s); ms.Write(b, 0, b.Length); }
                if (!_multipart)
                {
                    for (int i = 0; i < _fields.Count; i++)
                        Write((i > 0 ? "&" : "") + WebUtility.UrlEncode(_fields[i].name) + "=" + WebUtility.UrlEncode(Encoding.UTF8.GetString(_fields[i].value)));
                    return ms.ToArray();
                }
                foreach (var f in _fields)
                {
                    Write("--" + _boundary + "\r\n");
                    if (f.fileName == null)
                        Write("Content-Type: text/plain; charset=\"utf-8\"\r\nContent-disposition: form-data; name=\"" + f.name + "\"\r\n\r\n");
                    else
                        Write("Content-disposition: form-data; name=\"" + f.name + "\"; filename=\"" + f.fileName + "\"\r\nContent-Type: " + f.mimeType + "\r\n\r\n");
                    ms.Write(f.value, 0, f.value.Length);
                    Write("\r\n");
                }
                Write("--" + _boundary + "--\r\n");
                return ms.ToArray();
            }
        }
    }
}
