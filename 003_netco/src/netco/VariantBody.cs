using System.Text;

namespace netco
{
    /// <summary>
    /// The body of a request: binary unless its Content-Type is text (text/*, application/json),
    /// UTF-8 when the charset says so.
    /// </summary>
    public class VariantBody
    {
        public bool IsBinary;
        public bool IsUTF8;

        private byte[] _bin;

        public VariantBody(byte[] bin, string contentType)
        {
            _bin = bin ?? new byte[0];
            string type = (contentType ?? "").ToLower();
            IsBinary = !(type.StartsWith("text/") || type.StartsWith("application/json"));
            IsUTF8 = type.Replace(" ", "").Contains("charset=utf-8");
        }

        public byte[] GetBin()
        {
            return _bin;
        }

        public int GetLength()
        {
            return _bin.Length;
        }

        public string GetText()
        {
            return GetUTF8Text();
        }

        public string GetUTF8Text()
        {
            return Encoding.UTF8.GetString(_bin);
        }

        public string GetASCIIText()
        {
            return Encoding.ASCII.GetString(_bin);
        }
    }
}
