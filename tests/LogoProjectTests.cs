/*
 * xUnit tests that build throwaway project folders under the temp directory, each with a
 * LogoConfig.xml and picture files in Source/Image named by the logo's MD5 attribute. They then
 * check what LogoProject loads, the codes it returns and what a save followed by a reload gives
 * back. The small string helpers build the XML fragments, and Load asserts the expected load code
 * before handing back the project.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace StartupLogoTool.Tests
{
    public class LogoProjectTests
    {
        /// <summary>
        /// A fresh GUID folder keeps tests apart. A null body leaves out LogoConfig.xml so that
        /// load error can be tested.
        /// </summary>
        static string NewProject(string sBody)
        {
            string sDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(sDir + "/Source/Image");
            if (sBody != null)
                File.WriteAllText(sDir + "/LogoConfig.xml", "<LogoProject>" + sBody + "</LogoProject>");
            return sDir;
        }

        static string Main(string sImage) =>
            "<MainLogo SeriesIndex=\"1\" DeviceIndex=\"2\" Size=\"800x480\" HMIPlus=\"True\">" + sImage + "</MainLogo>";

        /// <summary>
        /// IsCustom is True exactly when an Image element is given. For example, Append(5, null)
        /// yields IsCustom="False" with empty content.
        /// </summary>
        static string Append(int nDevice, string sImage) =>
            "<AppendLogo DeviceIndex=\"" + nDevice + "\" Size=\"480x272\" IsCustom=\"" + (sImage != null) + "\">" + sImage + "</AppendLogo>";

        static string Image(string sMd5, string sExtension, int nWidth, int nHeight) =>
            "<Image MD5=\"" + sMd5 + "\" Extension=\"" + sExtension + "\" RotateCount=\"1\" StartX=\"2\" StartY=\"3\" Width=\""
            + nWidth + "\" Height=\"" + nHeight + "\"/>";

        /// <summary>
        /// The file name is the MD5 text with no extension, so the picture's format is known only
        /// from its contents and the Extension attribute.
        /// </summary>
        static void Picture(string sDir, string sMd5, ImageFormat format, int nWidth, int nHeight)
        {
            using (Bitmap bitmap = new Bitmap(nWidth, nHeight))
                bitmap.Save(sDir + "/Source/Image/" + sMd5, format);
        }

        /// <summary>
        /// Header text followed by raw bytes. P3 tests put every sample in the header and pass an
        /// empty array.
        /// </summary>
        static void Ppm(string sDir, string sMd5, string sHeader, byte[] pixels)
        {
            File.WriteAllBytes(sDir + "/Source/Image/" + sMd5, Encoding.ASCII.GetBytes(sHeader).Concat(pixels).ToArray());
        }

        /// <summary>
        /// nExpected defaults to 0, so any non-zero load code fails the calling test.
        /// </summary>
        static LogoProject Load(string sDir, int nExpected = 0)
        {
            LogoProject project = new LogoProject();
            Assert.Equal(nExpected, project.loadLogoProject(sDir));
            return project;
        }

        [Fact]
        public void LoadsMainAndAppendLogosSharingCachedPictures()
        {
            // Picture "aa" is used by both the main logo and device 3, yet two cached pictures are
            // expected below, so pictures are shared by MD5 key. Device 5 has no image.
            string sDir = NewProject(Main(Image("aa", ".png", 8, 6)) + Append(3, Image("aa", ".png", 8, 6))
                + Append(4, Image("bb", ".jpg", 5, 4)) + Append(5, null));
            Picture(sDir, "aa", ImageFormat.Png, 8, 6);
            Picture(sDir, "bb", ImageFormat.Jpeg, 5, 4);

            LogoProject project = Load(sDir);
            MainLogoItem main = project.m_mainLogoItem;
            Assert.Equal(new object[] { 1, 2, "800x480", true }, new object[] { main.nSeriesIndex, main.nDeviceIndex, main.sSize, main.bHMIPlus });
            LogoImageItem image = main.image;
            Assert.Equal(new object[] { "aa", ".png", 1, 2, 3, 8, 6 },
                new object[] { image.sMd5, image.sExtension, image.nRotateCount, image.nStartX, image.nStartY, image.nWidth, image.nHeight });
            Assert.Equal(new[] { 3, 4, 5 }, project.m_listAppendLogo.Select(item => item.nDeviceIndex));
            Assert.Equal(new[] { true, true, false }, project.m_listAppendLogo.Select(item => item.bIsCustom));
            Assert.Equal("bb", project.m_listAppendLogo[1].image.sMd5);
            Assert.Null(project.m_listAppendLogo[2].image);
            Assert.Equal(2, project.m_dicImage.Count);
            Assert.Equal(new Size(8, 6), project.m_dicImage["aa"].Size);
            Assert.Equal(new Size(5, 4), project.m_dicImage["bb"].Size);
        }

        [Fact]
        public void LoadReturnsErrorCodes()
        {
            // Expected codes are -1 for a folder that does not exist, -2 without LogoConfig.xml or
            // without Source/Image, -3 for malformed XML and -4 when the main logo's picture file
            // is absent.
            Load(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")), -1);
            Load(NewProject(null), -2);
            string sNoImageDir = NewProject(Main(""));
            Directory.Delete(sNoImageDir + "/Source/Image");
            Load(sNoImageDir, -2);
            Load(NewProject("<MainLogo"), -3);
            Load(NewProject(Main(Image("aa", ".png", 8, 6))), -4);

            // An append logo whose picture file is absent is dropped instead of failing the load.
            // Only device 4 remains, and the code is still 0.
            string sDir = NewProject(Main(Image("aa", ".png", 8, 6)) + Append(3, Image("missing", ".png", 8, 6)) + Append(4, null));
            Picture(sDir, "aa", ImageFormat.Png, 8, 6);
            Assert.Equal(new[] { 4 }, Load(sDir).m_listAppendLogo.Select(item => item.nDeviceIndex));
        }

        [Fact]
        public void SavesIntoNewFolderAndLoadsBackTheSame()
        {
            string sDir = NewProject(Main(Image("aa", ".png", 8, 6)) + Append(3, Image("bb", ".jpg", 5, 4))
                + Append(4, Image("cc", ".ppm", 2, 1)) + Append(5, null));
            Picture(sDir, "aa", ImageFormat.Png, 8, 6);
            Picture(sDir, "bb", ImageFormat.Jpeg, 5, 4);
            // A 2x1 P6 picture with one red and one blue pixel. A single newline ends the header
            // before the binary samples.
            Ppm(sDir, "cc", "P6 2 1 255\n", new byte[] { 255, 0, 0, 0, 0, 255 });
            LogoProject project = Load(sDir);

            string sSaved = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            // Saving into a folder that does not exist returns -1. The test creates the folder
            // before the second save.
            Assert.Equal(-1, project.saveLogoProject(sSaved));
            Directory.CreateDirectory(sSaved);
            Assert.Equal(0, project.saveLogoProject(sSaved));

            Assert.True(File.Exists(sSaved + "/LogoConfig.xml"));
            // Code page 28591 maps each byte to the char of the same value, so the leading bytes
            // can be compared as strings.
            Func<string, int, string> head = (sMd5, nCount) =>
                Encoding.GetEncoding(28591).GetString(File.ReadAllBytes(sSaved + "/Source/Image/" + sMd5), 0, nCount);
            // Each picture keeps its own format when saved: a PNG signature, a JPEG start marker
            // and a binary PPM header.
            Assert.Equal("\x89PNG", head("aa", 4));
            Assert.Equal("\xFF\xD8", head("bb", 2));
            Assert.Equal("P6", head("cc", 2));

            LogoProject saved = Load(sSaved);
            // Flattens the main logo, the append logos and the cached picture sizes into one
            // string, with pictures sorted by key so dictionary order cannot matter. A round trip
            // therefore has to keep every loaded field.
            Func<LogoProject, string> describe = p => string.Join(";", new[] { p.m_mainLogoItem.sSize + p.m_mainLogoItem.nSeriesIndex
                + p.m_mainLogoItem.nDeviceIndex + p.m_mainLogoItem.bHMIPlus + Describe(p.m_mainLogoItem.image) }
                .Concat(p.m_listAppendLogo.Select(item => item.nDeviceIndex + item.sSize + item.bIsCustom + Describe(item.image)))
                .Concat(p.m_dicImage.OrderBy(pair => pair.Key).Select(pair => pair.Key + pair.Value.Size)));
            Assert.Equal(describe(project), describe(saved));
        }

        static string Describe(LogoImageItem image) => image == null ? "none" : string.Join(",",
            image.sMd5, image.sExtension, image.nRotateCount, image.nStartX, image.nStartY, image.nWidth, image.nHeight);

        [Fact]
        public void LoadsAsciiAndBinaryPpmLogos()
        {
            string sAscii = NewProject(Main(Image("p3", ".ppm", 2, 1)));
            // loadPpmFile skips the comment line and scales each sample by nValue * 255 / nMax: 15
            // * 255 / 15 = 255, and 0 stays 0.
            Ppm(sAscii, "p3", "P3\n# comment\n2 1\n15\n15 0 0  0 15 0\n", new byte[0]);
            Bitmap ascii = (Bitmap)Load(sAscii).m_dicImage["p3"];
            Assert.Equal(new Size(2, 1), ascii.Size);
            Assert.Equal(Color.FromArgb(255, 0, 0).ToArgb(), ascii.GetPixel(0, 0).ToArgb());
            Assert.Equal(Color.FromArgb(0, 255, 0).ToArgb(), ascii.GetPixel(1, 0).ToArgb());

            string sBinary = NewProject(Main(Image("p6", ".ppm", 1, 2)));
            // With maxval 255 the samples pass unchanged. Width 1 puts the second triple at x = 1
            // % 1 = 0 and y = 1 / 1 = 1.
            Ppm(sBinary, "p6", "P6\n1 2\n255\n", new byte[] { 1, 2, 3, 40, 50, 60 });
            Bitmap binary = (Bitmap)Load(sBinary).m_dicImage["p6"];
            Assert.Equal(new Size(1, 2), binary.Size);
            Assert.Equal(Color.FromArgb(1, 2, 3).ToArgb(), binary.GetPixel(0, 0).ToArgb());
            Assert.Equal(Color.FromArgb(40, 50, 60).ToArgb(), binary.GetPixel(0, 1).ToArgb());

            string sShort = NewProject(Main(Image("p6", ".ppm", 1, 2)));
            // Only four bytes for a 1x2 picture that needs six, so loadPpmFile returns -4, and the
            // project load is expected to report -4 too.
            Ppm(sShort, "p6", "P6\n1 2\n255\n", new byte[] { 1, 2, 3, 40 });
            Load(sShort, -4);
        }
    }
}
