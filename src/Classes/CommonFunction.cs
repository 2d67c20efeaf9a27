/*
 * Shared static helpers for the web services and pages. They read request values as strings that
 * are never null, shorten error text, replace JSON nulls, write EDI log rows through stored
 * procedures, and download images with optional downscaling. The two log calls work as a pair:
 * EDI_LOG_INS returns the NO_SEQ of a new log row, and the caller later passes that number to
 * EDI_LOG_UPD together with counts. Read_Image downloads the bytes and hands them to
 * Change_Thumbnail, which decodes them and calls ScaleByPercent only when a side exceeds the
 * limit. No helper keeps state between calls.
 */
using System;
using System.Linq;
using System.Web;
using System.Data;
using System.Drawing;
using System.IO;
using System.Data.SqlClient;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;

namespace MIVOTO.WebService.EDI.OpenAPI.Classes
{
    public static class CommonFunction
    {
        /// <summary>
        /// Reads from the combined request collection, which HttpRequest's indexer searches in the
        /// order query string, form, cookies, then server variables. A missing key and an empty
        /// value both yield "", so callers compare against "" without a null check.
        /// </summary>
        public static string Req(HttpContext context, string str)
        {
            if (context.Request[str] != null && context.Request[str] != "")
            {
                return context.Request[str].ToString();
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// Same contract as Req, but it looks only at posted form fields, so a query-string
        /// parameter with the same name is ignored.
        /// </summary>
        public static string ReqForm(HttpContext context, string str)
        {
            if (context.Request.Form[str] != null && context.Request.Form[str] != "")
            {
                return context.Request.Form[str].ToString();
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// Same contract as Req, but it reads only the query string.
        /// </summary>
        public static string ReqQueryString(HttpContext context, string str)
        {
            if (context.Request.QueryString[str] != null && context.Request.QueryString[str] != "")
            {
                return context.Request.QueryString[str].ToString();
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// Keeps only the first segment of a message: the text before the first "!P!" marker if
        /// there is one, otherwise the text before the first CRLF. A message with neither is
        /// returned unchanged, and a null msg throws NullReferenceException at Contains.
        /// </summary>
        public static string ErrorMsg(string msg)
        {
            string StrMsg = msg;

            // The marker check takes priority. For example, "a\r\nb!P!c" is cut at the marker to
            // "a\r\nb", even though the line break comes first.
            if (StrMsg.Contains("!P!"))
            {
                System.Text.RegularExpressions.Regex rx = new System.Text.RegularExpressions.Regex("!P!", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                if (rx.Split(StrMsg).Length > 0)
                {
                    StrMsg = rx.Split(StrMsg)[0];
                }
            }
            else if (StrMsg.Contains("\r\n"))
            {
                System.Text.RegularExpressions.Regex rx = new System.Text.RegularExpressions.Regex("\r\n", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                if (rx.Split(StrMsg).Length > 0)
                {
                    StrMsg = rx.Split(StrMsg)[0];
                }
            }

            return StrMsg;
        }

        /// <summary>
        /// Only null is replaced by default_value; an empty string is returned as it is.
        /// </summary>
        public static string GetValue(string value, string default_value)
        {
            if (value == null)
            {
                return default_value;
            }
            else
            {
                return value;
            }
        }

        /// <summary>
        /// Turns every JSON null of a document into an empty string; the text inside string values
        /// is left as it is.
        /// </summary>
        public static string JsonNullToEmpty(string json)
        {
            // The alternation tries a whole quoted string first, including escaped quotes and
            // backslashes, so a "null" inside a string value is consumed and kept. Only a bare
            // null token is rewritten. Example: {"a":null,"b":"null"} becomes {"a":"","b":"null"}.
            return System.Text.RegularExpressions.Regex.Replace(json, "\"(?:[^\"\\\\]|\\\\.)*\"|null", m => m.Value == "null" ? "\"\"" : m.Value);
        }

        /// <summary>
        /// Inserts an EDI log row through USP_EDILOG_INS and returns the NO_SEQ found in the first
        /// row of the first result table. That number identifies the row for a later EDI_LOG_UPD.
        /// Any failure, including an empty result, reaches the caller.
        /// </summary>
        public static int EDI_LOG_INS(int CD_CONTRACT, string NM_GUBUN, string CD_OUTIN, string NM_URL, string NM_EDI, string NM_KEYNAME, string NM_KEYVALUE)
        {
            int returnValue = -1;

            try
            {
                SqlParameter[] arrParam = new SqlParameter[8];
                arrParam[0] = new SqlParameter("@CD_CONTRACT", CD_CONTRACT);
                // -1 is sent as NO_SEQ for the insert; the new sequence is read from the returned
                // row, not from this parameter.
                arrParam[1] = new SqlParameter("@NO_SEQ", -1);
                arrParam[2] = new SqlParameter("@NM_GUBUN", NM_GUBUN);
                arrParam[3] = new SqlParameter("@CD_OUTIN", CD_OUTIN);
                arrParam[4] = new SqlParameter("@NM_URL", NM_URL);
                arrParam[5] = new SqlParameter("@NM_EDI", NM_EDI);
                arrParam[6] = new SqlParameter("@NM_KEYNAME", NM_KEYNAME);
                arrParam[7] = new SqlParameter("@NM_KEYVALUE", NM_KEYVALUE);
                using (DataManager dm = new DataManager())
                {
                    DataSet ds = dm.ExecuteProcedureOutNoEncoding(CD_CONTRACT, "USP_EDILOG_INS", arrParam, 1800, IsolationLevel.ReadUncommitted, "", "", "", false);
                    // Reading Rows[0] requires the procedure to return at least one row with a
                    // NO_SEQ column; otherwise the resulting exception is rethrown.
                    returnValue = Convert.ToInt32(ds.Tables[0].Rows[0]["NO_SEQ"]);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return returnValue;
        }

        /// <summary>
        /// Writes the processed and failed counts to the log row identified by CD_CONTRACT and
        /// NO_SEQ through USP_EDILOG_UPD. Every exception is swallowed, so callers get no signal
        /// when the update does not happen.
        /// </summary>
        public static void EDI_LOG_UPD(int CD_CONTRACT, int NO_SEQ, string CD_OUTIN, string NM_EDI, int NO_COUNT, int NO_FAIL)
        {
            try
            {
                SqlParameter[] arrParam = new SqlParameter[6];
                arrParam[0] = new SqlParameter("@CD_CONTRACT", CD_CONTRACT);
                arrParam[1] = new SqlParameter("@NO_SEQ", NO_SEQ);
                arrParam[2] = new SqlParameter("@CD_OUTIN", CD_OUTIN);
                arrParam[3] = new SqlParameter("@NM_EDI", NM_EDI);
                arrParam[4] = new SqlParameter("@NO_COUNT", NO_COUNT);
                arrParam[5] = new SqlParameter("@NO_FAIL", NO_FAIL);
                using (DataManager dm = new DataManager())
                {
                    dm.ExecuteProcedure(CD_CONTRACT, "USP_EDILOG_UPD", arrParam, 1800, IsolationLevel.ReadUncommitted, "", "", "", false);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// An empty URL returns null without a request. A size of zero or less returns the
        /// downloaded bytes untouched. Errors from WebClient propagate to the caller.
        /// </summary>
        public static byte[] Read_Image(string Image_URL, int Image_size)
        {
            byte[] returnValue = null;

            if (Image_URL != "")
            {
                using (System.Net.WebClient wc = new System.Net.WebClient())
                {
                    returnValue = wc.DownloadData(Image_URL);
                }

                if (Image_size > 0)
                {
                    returnValue = Change_Thumbnail(returnValue, Image_size);
                }
            }

            return returnValue;
        }

        /// <summary>
        /// Decodes the bytes as an image. If either dimension exceeds Image_size, it re-encodes a
        /// scaled copy as JPEG; otherwise it returns the same array it was given, in its original
        /// format. Bytes that cannot be decoded throw.
        /// </summary>
        private static byte[] Change_Thumbnail(byte[] Image, int Image_size)
        {
            byte[] returnValue = null;

            try
            {
                using (MemoryStream ms = new MemoryStream(Image))
                using (System.Drawing.Image imgPhoto = System.Drawing.Image.FromStream(ms))
                {
                    int maxSize = Image_size;

                    // Example with a limit of 200: a 150x120 image is returned unchanged, while a
                    // 400x100 image is scaled.
                    if (imgPhoto.Width > maxSize
                        || imgPhoto.Height > maxSize)
                    {
                        using (System.Drawing.Image imgScaled = ScaleByPercent(imgPhoto, maxSize))
                        using (MemoryStream ms_new = new MemoryStream())
                        {
                            imgScaled.Save(ms_new, System.Drawing.Imaging.ImageFormat.Jpeg);
                            returnValue = ms_new.ToArray();
                        }
                    }
                    else
                    {
                        returnValue = Image;
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return returnValue;
        }

        /// <summary>
        /// Returns a new bitmap whose longer side equals sizeW_H and whose shorter side keeps the
        /// aspect ratio under truncating integer division. Example: 400x100 at 200 gives 200 x
        /// (100*200/400) = 200x50, and 90x300 at 200 gives (90*200/300) = 60 x 200. The caller owns
        /// the returned bitmap.
        /// </summary>
        private static System.Drawing.Image ScaleByPercent(System.Drawing.Image imgPhoto, int sizeW_H)
        {
            int sourceWidth = imgPhoto.Width;
            int sourceHeight = imgPhoto.Height;
            int sourceX = 0;
            int sourceY = 0;
            int destX = 0;
            int destY = 0;
            int destWidth = 0;
            int destHeight = 0;

            // A square image takes this branch, so both of its sides become sizeW_H.
            if (sourceWidth >= sourceHeight)
            {
                destWidth = sizeW_H;
                destHeight = (sourceHeight * sizeW_H / sourceWidth);
            }
            else
            {
                destWidth = (sourceWidth * sizeW_H / sourceHeight);
                destHeight = sizeW_H;
            }

            // Graphics cannot draw on a palette bitmap, so a palette image is scaled onto 24-bit colour.
            Bitmap bmPhoto = new Bitmap(destWidth, destHeight, (imgPhoto.PixelFormat & PixelFormat.Indexed) != 0 ? PixelFormat.Format24bppRgb : imgPhoto.PixelFormat);
            bmPhoto.SetResolution(imgPhoto.HorizontalResolution, imgPhoto.VerticalResolution);

            System.Drawing.Graphics grPhoto = System.Drawing.Graphics.FromImage(bmPhoto);
            grPhoto.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.Low;

            // The whole source rectangle is drawn into the whole destination rectangle, so the
            // image is resampled rather than cropped.
            grPhoto.DrawImage(imgPhoto,
                new System.Drawing.Rectangle(destX, destY, destWidth, destHeight),
                new System.Drawing.Rectangle(sourceX, sourceY, sourceWidth, sourceHeight),
                System.Drawing.GraphicsUnit.Pixel);

            // Only the Graphics is released here; the bitmap goes back to Change_Thumbnail, which
            // disposes it after saving.
            grPhoto.Dispose();

            return bmPhoto;
        }
    }
}
