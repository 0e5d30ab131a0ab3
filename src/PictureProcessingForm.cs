using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;

namespace StartupLogoCore
{
    /// <summary>
    /// 图片处理: reads PPM pictures and writes pictures in their own format
    /// </summary>
    static class PictureProcessingForm
    {
        /// <summary>
        /// Reads a P3 (ASCII) or P6 (binary) PPM picture with maxval up to 255 into a new Bitmap.
        /// Returns -1 for a missing or unreadable file, -2 when it is not a PPM, -3 for a bad header
        /// and -4 for too little or bad pixel data.
        /// </summary>
        public static int loadPpmFile(string sPath, ref Bitmap image)
        {
            byte[] data;
            try
            {
                data = File.ReadAllBytes(sPath);
            }
            catch (Exception)
            {
                return -1;
            }
            if (data.Length < 2 || 'P' != data[0] || ('3' != data[1] && '6' != data[1]))
                return -2;
            bool bAscii = '3' == data[1];
            int nPos = 2;
            int nWidth = readNumber(data, ref nPos);
            int nHeight = readNumber(data, ref nPos);
            int nMax = readNumber(data, ref nPos);
            if (nWidth <= 0 || nHeight <= 0 || nMax <= 0 || nMax > 255)
                return -3;
            // One whitespace byte ends the header; binary samples follow it directly.
            if (nPos < data.Length && !char.IsWhiteSpace((char)data[nPos++]))
                return -3;
            long nCount = (long)nWidth * nHeight * 3;
            if (nCount > data.Length - nPos)
                return -4;
            Bitmap bitmap = new Bitmap(nWidth, nHeight, PixelFormat.Format24bppRgb);
            int[] rgb = new int[3];
            for (int i = 0; i < nCount; i++)
            {
                int nValue = bAscii ? readNumber(data, ref nPos) : data[nPos++];
                if (nValue < 0 || nValue > nMax)
                    return -4;
                rgb[i % 3] = nValue * 255 / nMax;
                if (2 == i % 3)
                    bitmap.SetPixel(i / 3 % nWidth, i / 3 / nWidth, Color.FromArgb(rgb[0], rgb[1], rgb[2]));
            }
            image = bitmap;
            return 0;
        }

        /// <summary>
        /// Skips whitespace and '#' comment lines, then reads a decimal number; -1 when there is none.
        /// </summary>
        private static int readNumber(byte[] data, ref int nPos)
        {
            while (nPos < data.Length && (char.IsWhiteSpace((char)data[nPos]) || '#' == data[nPos]))
            {
                if ('#' == data[nPos])
                    while (nPos < data.Length && '\n' != data[nPos])
                        nPos++;
                else
                    nPos++;
            }
            int nStart = nPos;
            long nValue = 0;
            while (nPos < data.Length && data[nPos] >= '0' && data[nPos] <= '9' && nValue <= int.MaxValue)
                nValue = nValue * 10 + data[nPos++] - '0';
            return nPos == nStart || nValue > int.MaxValue ? -1 : (int)nValue;
        }

        /// <summary>
        /// Writes the picture at exactly sPath in the format sExtension names: .bmp, .jpg/.jpeg, .gif,
        /// .ppm (binary P6), anything else PNG. Returns -1 for no picture or path, -2 when writing fails.
        /// </summary>
        public static int saveImage(Image image, string sPath, string sExtension)
        {
            if (null == image || string.IsNullOrEmpty(sPath))
                return -1;
            string sExt = (sExtension ?? "").ToLowerInvariant();
            try
            {
                if (".ppm" == sExt)
                    savePpmFile(image, sPath);
                else
                    image.Save(sPath, ".bmp" == sExt ? ImageFormat.Bmp : ".jpg" == sExt || ".jpeg" == sExt
                        ? ImageFormat.Jpeg : ".gif" == sExt ? ImageFormat.Gif : ImageFormat.Png);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
                return -2;
            }
            return 0;
        }

        private static void savePpmFile(Image image, string sPath)
        {
            using (Bitmap bitmap = new Bitmap(image))
            using (FileStream fs = File.Create(sPath))
            {
                byte[] header = Encoding.ASCII.GetBytes("P6\n" + bitmap.Width + " " + bitmap.Height + "\n255\n");
                fs.Write(header, 0, header.Length);
                for (int y = 0; y < bitmap.Height; y++)
                    for (int x = 0; x < bitmap.Width; x++)
                    {
                        Color color = bitmap.GetPixel(x, y);
                        fs.WriteByte(color.R);
                        fs.WriteByte(color.G);
                        fs.WriteByte(color.B);
                    }
            }
        }
    }
}
