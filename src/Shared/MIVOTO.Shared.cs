using System;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Text;

// The maker's shared library (MIVOTO.Shared) is not part of this repository: these are the
// members that DataManager calls, written from their callers.
namespace MIVOTO.Shared.Common
{
    public static class CommonFunction
    {
        /// <summary>
        /// Writes the named fields of every row, fields joined by FieldSplitChar and rows ended by
        /// RowSplitChar.
        /// </summary>
        public static void SaveDataTableToFile(DataTable DT, string[] FieldsArray, string FieldSplitChar, string RowSplitChar, string SaveFileFullPath)
        {
            StringBuilder sb = new StringBuilder();
            foreach (DataRow dr in DT.Rows)
            {
                sb.Append(string.Join(FieldSplitChar, Array.ConvertAll(FieldsArray, f => dr[f].ToString())));
                sb.Append(RowSplitChar);
            }
            File.WriteAllText(SaveFileFullPath, sb.ToString());
        }
    }

    public static class ExceptionBuilder
    {
        /// <summary>
        /// Appends the type, message and stack trace of the exception and of each inner one.
        /// </summary>
        public static void AppendErrorLog(StringBuilder sb, Exception Ex)
        {
            for (Exception e = Ex; e != null; e = e.InnerException)
            {
                sb.AppendLine(e.GetType().FullName + " : " + e.Message);
                sb.AppendLine(e.StackTrace);
            }
        }
    }
}

namespace MIVOTO.Shared.Compress
{
    public static class CompressManager
    {
        /// <summary>
        /// The DataSet as XML with its schema, gzipped and given as Base64 text.
        /// </summary>
        public static string CompressDataSet(DataSet ds)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                using (GZipStream gz = new GZipStream(ms, CompressionMode.Compress))
                {
                    ds.WriteXml(gz, XmlWriteMode.WriteSchema);
                }
                return Convert.ToBase64String(ms.ToArray());
            }
        }

        public static DataSet DecompressDataSet(string dataSet)
        {
            DataSet ds = new DataSet();
            using (GZipStream gz = new GZipStream(new MemoryStream(Convert.FromBase64String(dataSet)), CompressionMode.Decompress))
            {
                ds.ReadXml(gz, XmlReadMode.ReadSchema);
            }
            return ds;
        }
    }
}

namespace MIVOTO.Shared.Encryption
{
    public static class Crypto
    {
        /// <summary>
        /// Text that was sent as Base64 of its UTF-8 bytes; no key is involved.
        /// </summary>
        public static string DecString(string value)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(value));
        }
    }
}

namespace MIVOTO.Shared.Stream
{
    public static class StreamManager
    {
        /// <summary>
        /// Appends the text to the file, creating it when it is missing.
        /// </summary>
        public static void Writestring(string FilePath, string Text)
        {
            File.AppendAllText(FilePath, Text, Encoding.UTF8);
        }
    }
}
