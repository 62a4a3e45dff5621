/*
 * Draws the query text s in gray 9-point sans-serif on a transparent PNG and writes it as the
 * response. A 1×1 bitmap provides a Graphics for measuring. The image adds 4 pixels to the
 * measured height and to the measured width, with the text drawn 2 pixels in from the top-left
 * corner.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Web.UI;

/// <summary>
/// tb.aspx：文本框提示的背景图，s 为文字、w 为宽度（不是数字时按文字宽度），灰字透明底的PNG
/// </summary>
public class TextImagePage : Page
{
    protected override void OnLoad(EventArgs e)
    {
        string strText = Request.QueryString["s"] ?? "";
        using (Font font = new Font(FontFamily.GenericSansSerif, 9f))
        using (Bitmap bmpMeasure = new Bitmap(1, 1))
        using (Graphics gMeasure = Graphics.FromImage(bmpMeasure))
        {
            SizeF sz = gMeasure.MeasureString(strText, font);
            int nWidth;
            // A missing, non-numeric, zero or negative w falls back to the measured width: text
            // measuring 50.7 gives (int)50.7 + 4 = 54.
            if (!int.TryParse(Request.QueryString["w"], out nWidth) || nWidth <= 0)
                nWidth = (int)sz.Width + 4;
            using (Bitmap bmp = new Bitmap(nWidth, (int)sz.Height + 4))
            using (Graphics g = Graphics.FromImage(bmp))
            using (MemoryStream ms = new MemoryStream())
            {
                g.Clear(Color.Transparent);
                g.DrawString(strText, font, Brushes.Gray, 2, 2);
                bmp.Save(ms, ImageFormat.Png);
                Response.ContentType = "image/png";
                Response.BinaryWrite(ms.ToArray());
            }
        }
    }
}
