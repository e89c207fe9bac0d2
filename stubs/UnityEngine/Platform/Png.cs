// Stand-in for the Unity engine: a small PNG decoder (non-interlaced, 8-bit gray, gray+alpha, RGB,
// RGBA and palette images) filling a Texture2D, used by Resources and DownloadHandlerTexture. JPEG, which
// Unity's texture loading reads too, is decoded by System.Drawing (Mono's).
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    internal static class Png
    {
        /// <summary>A readable RGBA32 texture holding the image, or null when the bytes are not a PNG this decoder reads.</summary>
        internal static Texture2D ToTexture(byte[] bytes)
        {
            if (!TryDecode(bytes, out int width, out int height, out Color32[] pixels)
                && !TryDecodeJpeg(bytes, out width, out height, out pixels)) return null;
            var tex = new Texture2D(width, height, TextureFormat.RGBA32, false);
            tex.SetPixels32(pixels);
            tex.Apply();
            return tex;
        }

        /// <summary>A JPEG (starting with the SOI marker FF D8), bottom row first.</summary>
        static bool TryDecodeJpeg(byte[] b, out int width, out int height, out Color32[] pixels)
        {
            width = height = 0;
            pixels = null;
            if (b == null || b.Length < 4 || b[0] != 0xFF || b[1] != 0xD8) return false;
            System.Drawing.Bitmap image;
            try { image = new System.Drawing.Bitmap(new MemoryStream(b)); }
            catch (ArgumentException) { return false; }   // not an image System.Drawing reads
            using (image)
            {
                width = image.Width;
                height = image.Height;
                var data = image.LockBits(new System.Drawing.Rectangle(0, 0, width, height),
                    System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                var bgra = new byte[data.Stride * height];
                System.Runtime.InteropServices.Marshal.Copy(data.Scan0, bgra, 0, bgra.Length);
                image.UnlockBits(data);
                pixels = new Color32[width * height];
                for (int y = 0; y < height; y++)
                    for (int x = 0; x < width; x++)
                    {
                        int i = (height - 1 - y) * data.Stride + x * 4;
                        pixels[y * width + x] = new Color32(bgra[i + 2], bgra[i + 1], bgra[i], bgra[i + 3]);
                    }
            }
            return true;
        }

        static int BigEndian(byte[] b, int i) => (b[i] << 24) | (b[i + 1] << 16) | (b[i + 2] << 8) | b[i + 3];

        /// <summary>Decodes the image; pixels go row by row from the bottom row up, as textures keep them.</summary>
        internal static bool TryDecode(byte[] b, out int width, out int height, out Color32[] pixels)
        {
            width = height = 0;
            pixels = null;
            byte[] signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
            if (b == null || b.Length < 33) return false;
            for (int i = 0; i < 8; i++) if (b[i] != signature[i]) return false;

            int depth = 0, colorType = 0, interlace = 0;
            byte[] palette = null, trns = null;
            var idat = new MemoryStream();
            for (int pos = 8; pos + 8 <= b.Length;)
            {
                int len = BigEndian(b, pos);
                string type = System.Text.Encoding.ASCII.GetString(b, pos + 4, 4);
                int start = pos + 8;
                if (len < 0 || start + len > b.Length) return false;
                switch (type)
                {
                    case "IHDR":
                        width = BigEndian(b, start);
                        height = BigEndian(b, start + 4);
                        depth = b[start + 8];
                        colorType = b[start + 9];
                        interlace = b[start + 12];
                        break;
                    case "PLTE": palette = new byte[len]; Array.Copy(b, start, palette, 0, len); break;
                    case "tRNS": trns = new byte[len]; Array.Copy(b, start, trns, 0, len); break;
                    case "IDAT": idat.Write(b, start, len); break;
                }
                if (type == "IEND") break;
                pos = start + len + 4;
            }
            int channels = colorType == 0 ? 1 : colorType == 2 ? 3 : colorType == 3 ? 1 : colorType == 4 ? 2 : colorType == 6 ? 4 : 0;
            if (depth != 8 || channels == 0 || interlace != 0 || width <= 0 || height <= 0 || idat.Length < 2) return false;
            if (colorType == 3 && palette == null) return false;

            int stride = width * channels;
            var raw = new byte[height * (stride + 1)];
            using (var z = new DeflateStream(new MemoryStream(idat.GetBuffer(), 2, (int)idat.Length - 2), CompressionMode.Decompress))
            {
                int read = 0, n;
                while (read < raw.Length && (n = z.Read(raw, read, raw.Length - read)) > 0) read += n;
                if (read < raw.Length) return false;
            }

            var prev = new byte[stride];
            var row = new byte[stride];
            pixels = new Color32[width * height];
            for (int y = 0; y < height; y++)
            {
                int rowStart = y * (stride + 1);
                byte filter = raw[rowStart];
                for (int i = 0; i < stride; i++)
                {
                    int x = raw[rowStart + 1 + i];
                    int a = i >= channels ? row[i - channels] : 0, up = prev[i], c = i >= channels ? prev[i - channels] : 0;
                    switch (filter)
                    {
                        case 1: x += a; break;
                        case 2: x += up; break;
                        case 3: x += (a + up) / 2; break;
                        case 4: x += Paeth(a, up, c); break;
                    }
                    row[i] = (byte)x;
                }
                int outRow = (height - 1 - y) * width;
                for (int px = 0; px < width; px++)
                {
                    int i = px * channels;
                    Color32 col;
                    switch (colorType)
                    {
                        case 0:
                            col = new Color32(row[i], row[i], row[i], 255);
                            if (trns != null && trns.Length >= 2 && trns[1] == row[i]) col.a = 0;
                            break;
                        case 2:
                            col = new Color32(row[i], row[i + 1], row[i + 2], 255);
                            if (trns != null && trns.Length >= 6 && trns[1] == row[i] && trns[3] == row[i + 1] && trns[5] == row[i + 2]) col.a = 0;
                            break;
                        case 3:
                            int p = row[i] * 3;
                            if (p + 2 >= palette.Length) return false;
                            col = new Color32(palette[p], palette[p + 1], palette[p + 2], trns != null && row[i] < trns.Length ? trns[row[i]] : (byte)255);
                            break;
                        case 4: col = new Color32(row[i], row[i], row[i], row[i + 1]); break;
                        default: col = new Color32(row[i], row[i + 1], row[i + 2], row[i + 3]); break;
                    }
                    pixels[outRow + px] = col;
                }
                var t = prev; prev = row; row = t;
            }
            return true;
        }

        static int Paeth(int a, int b, int c)
        {
            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }
    }
}
