/*
 * Drives a display and sound service listening on localhost port 5018 by building GET URLs and
 * reading back a small JSON-style reply. Every public call ends in SendRequest, which returns 0
 * for success and 1 for failure and writes the reply's last value or the exception text into
 * ErrMessage. Text, picture and line drawing share one 800x480 bitmap: each call draws on it,
 * saves it as a BMP beside the entry assembly, and sends that file path as the img parameter.
 * Because the bitmap is shared, only BitmapDrawText clears it, so pictures and lines pile up on
 * top of earlier drawing until the next text call.
 */
using System;
using System.Linq;
using System.Text;
using System.Net;
using System.Text.RegularExpressions;
using System.Web;
using System.IO;
using System.Reflection;
using System.Drawing;

namespace MeldaVia
{
    /// <summary>
    /// Wraps the service calls; Dispose releases the shared bitmap, so no drawing method can be
    /// used after it.
    /// </summary>
    public class Vtlib : IDisposable
    {
        // Vtlib class

        private const int bmp_Width = 800;
        private const int bmp_Height = 480;
        /// <summary>
        /// The single 24-bit canvas reused by every drawing call; it lives from construction until
        /// Dispose.
        /// </summary>
        private System.Drawing.Bitmap bmp; // picture image
        /// <summary>
        /// Directory of the entry assembly, or an empty string when there is none, in which case
        /// saves go to "\dummy.bmp" at the root of the current drive.
        /// </summary>
        private string TmpPath;
        /// <summary>
        /// Overwritten by each public call: cleared at the start of SendRequest, then set to the
        /// reply's message, an exception message or a bitmap save error.
        /// </summary>
        public string ErrMessage;

        public Vtlib()
        {
            Class_Initialize();
        }

        /// <summary>
        /// Fills the canvas with light gray (245,245,245) so the first image sent has a known
        /// background even before any text call clears it.
        /// </summary>
        private void Class_Initialize()
        {
            //picture width = 800, height = 480
            bmp = new System.Drawing.Bitmap(bmp_Width, bmp_Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            var g = System.Drawing.Graphics.FromImage(bmp);
            g.Clear(System.Drawing.Color.FromArgb(245, 245, 245));
            g.Dispose();
            System.Reflection.Assembly entry = System.Reflection.Assembly.GetEntryAssembly();
            TmpPath = (entry == null) ? "" : Path.GetDirectoryName(entry.Location);
        }

        private void Class_Terminate()
        {
            bmp.Dispose();
        }

        public void Dispose()
        {
            Class_Terminate();
        }

        /// <summary>
        /// Returns 0 only when the lowercased body contains both "result" and "true" past its first
        /// character; any other body or any exception gives 1. For the message, the body is split
        /// on ':' and, with three or more pieces, the last one is trimmed, e.g.
        /// ?({"result":false,"msg":"error_id"}) gives error_id. A two-piece body such as
        /// {"result":true} leaves msg empty.
        /// </summary>
        private int SendRequest(string url, ref string msg)
        {
            int rtn;
            System.Net.HttpWebRequest req;
            req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
            req.Timeout = 15000;
            req.Method = "GET";
            msg = "";
            System.Net.HttpWebResponse res = null;
            try
            {
                res = (System.Net.HttpWebResponse)req.GetResponse();
                System.IO.StreamReader sr = new System.IO.StreamReader(res.GetResponseStream(), System.Text.Encoding.UTF8);
                // Lowercasing here means callers compare against a lowercase message, which is why
                // VTMGetComment uppercases it again.
                string str = sr.ReadToEnd().ToLower();
                sr.Close();
                if ((str.IndexOf("result") > 0) & (str.IndexOf("true") > 0))
                {
                    rtn = 0;
                }
                else
                {
                    rtn = 1;
                }
                var strArray = str.Split(':');
                if (strArray.Length >= 3)
                {
                    msg = strArray.LastOrDefault();
                    char[] delimiters = new char[] { '}', ')', ' ' };
                    msg = msg.TrimEnd(delimiters);
                    msg = msg.Replace("\"", "");
                }
            }
            catch (Exception ex)
            {
                rtn = 1;
                msg = ex.Message;
                // The response is closed only on this path; when the body reads without error the
                // reader was already closed above.
                if (res != null)
                {
                    res.Close();
                }
            }

            return rtn;
        }

        public int VTMCls(int Color)
        {
            string url = "http://localhost:5018/setvalue?clearall=true&jsoncallback=?";
            return SendRequest(url, ref ErrMessage);
        }

        /// <summary>
        /// Parses text as comma-separated key=value pairs, e.g. "Name=Li,Age=30" becomes
        /// line1=Name&amp;xline1=Li&amp;line2=Age&amp;xline2=30 with each part encoded in code page
        /// 936, plus font1=,*1,&amp; and font2=,*1,&amp; entries.
        /// </summary>
        public int VTMShowFormatText(string text, int boldStyle, int alignStyle, int colorStyle, int hasGrid)
        {
            string lines = "";
            string fonts = "";
            string strRegex = "([^,=]*)=([^,=]*)";
            int i = 1;
            // Inside checked, a negative colorStyle gives a negative remainder and the byte casts
            // throw OverflowException instead of wrapping.
            checked
            {
                foreach (Match match in Regex.Matches(text, strRegex))
                {
                    string key = match.Groups[1].Value;
                    string value = match.Groups[2].Value;
                    lines = lines + string.Format("line{0}={1}&xline{0}={2}", i, HttpUtility.UrlEncode(key, Encoding.GetEncoding(936)), HttpUtility.UrlEncode(value, Encoding.GetEncoding(936))) + "&";
                    fonts += string.Format("font{0}=,*1,&", i);
                    i++;
                }
                // colorStyle keeps red in the low byte, green next and blue above it, so 0x0000FF
                // yields color:ff0000.
                byte red = (byte)(colorStyle % 256);
                byte green = (byte)((colorStyle >> 8) % 256);
                byte blue = (byte)((colorStyle >> 16) % 256);
                string style = string.Format("color:{0:x2}{1:x2}{2:x2};", red, green, blue);
                if (hasGrid != 0)
                {
                    style += "hasGrid:true;";
                }
                else
                {
                    style += "hasGrid:false;";
                }
                // boldStyle bit 1 makes keys bold and bit 2 makes values bold; alignStyle bits 1,
                // 2, 4 and 8 pick top, left, right-aligned keys and right-aligned values, each
                // falling back to the other choice when clear.
                if ((boldStyle & 1) != 0)
                {
                    style += "keyWeight:bold;";
                }
                else
                {
                    style += "keyWeight:regular;";
                }
                if ((boldStyle & 2) != 0)
                {
                    style += "valueWeight:bold;";
                }
                else
                {
                    style += "valueWeight:regular;";
                }
                if ((alignStyle & 1) != 0)
                {
                    style += "vAlign:top;";
                }
                else
                {
                    style += "vAlign:center;";
                }
                if ((alignStyle & 2) != 0)
                {
                    style += "hAlign:left;";
                }
                else
                {
                    style += "hAlign:center;";
                }
                if ((alignStyle & 4) != 0)
                {
                    style += "keyAlign:right;";
                }
                else
                {
                    style += "keyAlign:left;";
                }
                if ((alignStyle & 8) != 0)
                {
                    style += "valueAlign:right";
                }
                else
                {
                    style += "valueAlign:left;";
                }
                string url = "http://localhost:5018/setvalue?style=" + style + "&" + lines + fonts + "jsoncallback=?";
                return SendRequest(url, ref ErrMessage);
            }
        }

        /// <summary>
        /// Clears the shared canvas, draws text at (X,Y) with a pixel height of twice ftSize, and
        /// saves it. Returns the saved path, trying dummy1.bmp when dummy.bmp cannot be written
        /// (for example while locked), or "1" if both saves fail.
        /// </summary>
        private string BitmapDrawText(int X, int Y, string text, string ftName, int ftSize, int ftColor, int ftbold)
        {
            string str;
            Graphics g = Graphics.FromImage(bmp);
            g.Clear(Color.FromArgb(245, 245, 245));
            FontStyle fs = FontStyle.Regular;
            if (ftbold != 0)
            {
                fs = FontStyle.Bold;
            }
            Font ft = new Font(ftName, checked(ftSize * 2), fs, GraphicsUnit.Pixel);
            // Color.FromArgb(int) reads alpha from the top byte, so ftColor must carry it, e.g.
            // 0xFF0000FF for opaque blue.
            SolidBrush brsh = new SolidBrush(Color.FromArgb(ftColor));
            g.DrawString(text, ft, brsh, X, Y);
            str = TmpPath + "\\dummy.bmp";
            try
            {
                bmp.Save(str);
            }
            catch (Exception)
            {
                str = TmpPath + "\\dummy1.bmp";
                try
                {
                    bmp.Save(str);
                }
                catch (Exception ex)
                {
                    ErrMessage = ex.Message;
                    str = "1";
                }
            }
            g.Dispose();
            ft.Dispose();
            brsh.Dispose();
            return str;
        }

        public int VTMDrawText(int X, int Y, string text, string ftName, int ftSize, int ftColor, int ftbold)
        {
            int res;
            string str = BitmapDrawText(X, Y, text, ftName, ftSize, ftColor, ftbold);
            // Val of a path is 0 because it starts with a non-digit, so only the "1" failure
            // marker takes the else branch.
            if (Microsoft.VisualBasic.Conversion.Val(str) != 1.0)
            {
                string url = $"http://localhost:5018/setvalue?img={HttpUtility.UrlEncode(str, System.Text.Encoding.GetEncoding(936))}&jsoncallback=?";
                // These replacements touch only characters left unencoded; UrlEncode has already
                // turned the path's backslashes and spaces into escapes.
                url = Microsoft.VisualBasic.Strings.Replace(url, "\\", "/");
                url = Microsoft.VisualBasic.Strings.Replace(url, " ", "%20");
                res = SendRequest(url, ref ErrMessage);
            }
            else
            {
                res = 1;
            }
            return res;
        }

        /// <summary>
        /// Indents by two spaces per column past the first, e.g. Col 3 gives four spaces; Col 0
        /// asks Strings.Space for -2, which throws. Size and color form the font value, e.g. Size 2
        /// and 0x00FF00 give ",*2,,00ff00".
        /// </summary>
        public int VTMPrintText(byte Col, byte Row, byte Size, int Color, string text)
        {
            string style = "hAlign:left;vAlign:top;";
            // The spaces are placed before the encoded text, so they reach the URL unescaped.
            string spc = Microsoft.VisualBasic.Strings.Space((Col - 1) * 2);
            string RealText = $"{spc}{HttpUtility.UrlEncode(text, System.Text.Encoding.GetEncoding(936))}";
            // Same byte order as VTMShowFormatText: red low, blue in the third byte; a negative
            // Color throws here because the casts are checked.
            byte TextColorR = checked((byte)(Color % 256));
            byte TextColorG = checked((byte)((Color >> 8) % 256));
            byte TextColorB = checked((byte)((Color >> 16) % 256));
            string font = ",*" + Size + ",,";
            font = font + TextColorR.ToString("x2") + TextColorG.ToString("x2") + TextColorB.ToString("x2");
            string query = $"setvalue?xline{Row}=&line{Row}={RealText}&font{Row}={font}&style={style}";
            string url = $"http://localhost:5018/{query}&jsoncallback=?";
            return SendRequest(url, ref ErrMessage);
        }

        /// <summary>
        /// Scales imgfile into the rectangle given by region on top of the current canvas, so
        /// earlier drawing stays visible. Loading the file is outside any try block, so a missing
        /// or unreadable image throws to the caller.
        /// </summary>
        public int VTMShowPicture(int X, int Y, string imgfile, ref CYREVORect region)
        {
            int result;
            System.Drawing.Bitmap image = new System.Drawing.Bitmap(imgfile);
            Graphics graphics = Graphics.FromImage(bmp);
            // Width and height are Right-Left and Bottom-Top; checked makes an overflowing
            // subtraction throw.
            graphics.DrawImage(image, checked(new Rectangle(region.Left, region.Top, region.Right - region.Left, region.Bottom - region.Top)));
            string str = TmpPath + "\\dummy.bmp";
            try
            {
                bmp.Save(str);
            }
            catch (Exception)
            {
                str = TmpPath + "\\dummy1.bmp";
                try
                {
                    bmp.Save(str);
                }
                catch (Exception ex)
                {
                    ErrMessage = ex.Message;
                    str = "1";
                }
            }
            graphics.Dispose();
            image.Dispose();
            // Same path-or-"1" convention as BitmapDrawText, with failure reported as 1 without a
            // request.
            if (Microsoft.VisualBasic.Conversion.Val(str) != 1.0)
            {
                string url = $"http://localhost:5018/setvalue?img={HttpUtility.UrlEncode(str, System.Text.Encoding.GetEncoding(936))}&jsoncallback=?";
                url = Microsoft.VisualBasic.Strings.Replace(url, "\\", "/");
                url = Microsoft.VisualBasic.Strings.Replace(url, " ", "%20");
                result = SendRequest(url, ref ErrMessage);
            }
            else
            {
                result = 1;
            }
            return result;
        }

        /// <summary>
        /// Draws a one-pixel line onto the existing canvas without clearing it, then sends the
        /// saved bitmap like the other drawing calls.
        /// </summary>
        public int VTMDrawLine(byte Width, int Color, int X1, int Y1, int X2, int Y2)
        {
            int result;
            Graphics graphics = Graphics.FromImage(bmp);
            // As with text, the alpha byte comes from the top of Color, so a value without it
            // draws fully transparent.
            Pen pen = new Pen(System.Drawing.Color.FromArgb(Color));
            graphics.DrawLine(pen, X1, Y1, X2, Y2);
            pen.Dispose();
            string str = TmpPath + "\\dummy.bmp";
            try
            {
                bmp.Save(str);
            }
            catch (Exception)
            {
                str = TmpPath + "\\dummy1.bmp";
                try
                {
                    bmp.Save(str);
                }
                catch (Exception ex)
                {
                    ErrMessage = ex.Message;
                    str = "1";
                }
            }
            graphics.Dispose();
            if (Microsoft.VisualBasic.Conversion.Val(str) != 1.0)
            {
                string url = $"http://localhost:5018/setvalue?img={HttpUtility.UrlEncode(str, System.Text.Encoding.GetEncoding(936))}&jsoncallback=?";
                url = Microsoft.VisualBasic.Strings.Replace(url, "\\", "/");
                url = Microsoft.VisualBasic.Strings.Replace(url, " ", "%20");
                result = SendRequest(url, ref ErrMessage);
            }
            else
            {
                result = 1;
            }
            return result;
        }

        /// <summary>
        /// Clearing the display is the whole of the reset.
        /// </summary>
        public int VTMReset()
        {
            return VTMCls(0);
        }

        public int CYREVOSoundOut(string cmd)
        {
            // cmd is inserted without URL encoding, so it must already be valid in a query string.
            string url = string.Format("http://localhost:5018/playsound?code={0}&jsoncallback=?", cmd);
            return SendRequest(url, ref ErrMessage);
        }

        public int CYREVOSpeak(string sentence)
        {
            string url = $"http://localhost:5018/playsound?text={HttpUtility.UrlEncode(sentence, System.Text.Encoding.GetEncoding(936))}&jsoncallback=?";
            return SendRequest(url, ref ErrMessage);
        }

        public int CYREVOSoundStop()
        {
            string url = "http://localhost:5018/playsound?clearall=true&jsoncallback=?";
            return SendRequest(url, ref ErrMessage);
        }

        public int VTMShowPhoto(string photo)
        {
            string url = $"http://localhost:5018/setvalue?photo={HttpUtility.UrlEncode(photo, System.Text.Encoding.GetEncoding(936))}&jsoncallback=?";
            url = Microsoft.VisualBasic.Strings.Replace(url, "\\", "/");
            url = Microsoft.VisualBasic.Strings.Replace(url, " ", "%20");
            return SendRequest(url, ref ErrMessage);
        }

        public int VTMAskforComment(string EmpId, string photo, string prompt, int delay)
        {
            // A null prompt becomes an empty string before encoding; EmpId and delay are placed as
            // they are.
            string url =$"http://localhost:5018/askcomment?empid={EmpId}&photo={HttpUtility.UrlEncode(photo, System.Text.Encoding.GetEncoding(936))}&prompt={HttpUtility.UrlEncode(prompt ?? "", System.Text.Encoding.GetEncoding(936))}&delay={delay}&jsoncallback=?";
            url = Microsoft.VisualBasic.Strings.Replace(url, "\\", "/");
            url = Microsoft.VisualBasic.Strings.Replace(url, " ", "%20");
            return SendRequest(url, ref ErrMessage);
        }

        public int VTMAskforCommentEx(string EmpId, string photo, string prompt, string title, int buttons, int delay)
        {
            string url =$"http://localhost:5018/askcomment?empid={EmpId}&photo={HttpUtility.UrlEncode(photo, System.Text.Encoding.GetEncoding(936))}&prompt={HttpUtility.UrlEncode(prompt, System.Text.Encoding.GetEncoding(936))}&title={HttpUtility.UrlEncode(title, System.Text.Encoding.GetEncoding(936))}&style={buttons}&delay={delay}&jsoncallback=?";
            url = Microsoft.VisualBasic.Strings.Replace(url, "\\", "/");
            url = Microsoft.VisualBasic.Strings.Replace(url, " ", "%20");
            return SendRequest(url, ref ErrMessage);
        }

        /// <summary>
        /// Maps the reply to one code: success parses the message as an integer and adds 2, e.g.
        /// "1" gives 3, and a non-numeric message throws. Failures give -3 for ERROR_NO_ID, -2 for
        /// ERROR_ID, -1 for ERROR_WAITING and -4 for anything else, including network errors.
        /// </summary>
        public int VTMGetComment(string EmpId)
        {
            int res;
            string url = $"http://localhost:5018/getcomment?empid={EmpId}&jsoncallback=?";
            string msg = "";
            if (SendRequest(url, ref msg) == 0)
            {
                res = checked(Microsoft.VisualBasic.CompilerServices.Conversions.ToInteger(msg) + 2);
            }
            else
            {
                msg = msg.ToUpper();
                if (msg == "ERROR_NO_ID")
                {
                    res = -3;
                }
                else if (msg == "ERROR_ID")
                {
                    res = -2;
                }
                else if (msg == "ERROR_WAITING")
                {
                    res = -1;
                }
                else
                {
                    res = -4;
                }
            }
            return res;
        }
    }

    /// <summary>
    /// Edge coordinates, not size: VTMShowPicture takes width as Right-Left and height as
    /// Bottom-Top, so Right must not be less than Left for a visible result.
    /// </summary>
    public struct CYREVORect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
}
