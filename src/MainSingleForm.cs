/*
 * Reads and writes a logo project folder made of LogoConfig.xml and picture files under
 * Source/Image. The XML holds one MainLogo element and any number of AppendLogo elements, each
 * with an optional Image child. Loading fills m_mainLogoItem, m_listAppendLogo and the m_dicImage
 * cache of decoded pictures, keyed by each Image's MD5 attribute. Saving rebuilds the XML from
 * those same members and writes every referenced picture from the cache. Methods report failure
 * with negative codes, and loadLogoProject turns any thrown exception into one.
 */
using StartupLogoCore;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Xml;
namespace StartupLogoTool
{
    /// <summary>
    /// Plain holder for an append logo that carries a decoded Image directly instead of a cache
    /// key.
    /// </summary>
    class AppendLogoConfig
    {
        public bool bIsCustom;
        public int nDeviceIndex;
        public string sPlatform;
        public string sResolution;
        public Image image;
    }

    /// <summary>
    /// Placement data stored as Image attributes; sMd5 is both the m_dicImage key and the file name
    /// in the image folder, and sExtension picks how that file is decoded and encoded.
    /// </summary>
    class LogoImageItem
    {
        public string sMd5;
        public string sExtension;
        public int nRotateCount;
        public int nStartX;
        public int nStartY;
        public int nWidth;
        public int nHeight;
    }

    /// <summary>
    /// Mirrors the MainLogo attributes; image may be null when built in code, and saving then
    /// writes no Image child, but loadMainItem cannot read such a file back.
    /// </summary>
    class MainLogoItem
    {
        public int nSeriesIndex;
        public int nDeviceIndex;
        public string sSize;
        public bool bHMIPlus;
        public LogoImageItem image;
    }

    class AppendLogoItem
    {
        public int nDeviceIndex;
        public string sSize;
        public bool bIsCustom;
        public LogoImageItem image;
    }

    /// <summary>
    /// Logo工程
    /// </summary>
    class LogoProject
    {
        /// <summary>
        /// Set by both loadLogoProject and saveLogoProject; loadImageItem and saveImage build their
        /// paths from it.
        /// </summary>
        private string m_sBaseAddr;
        /// <summary>
        /// 从工程文件夹中加载Logo工程
        /// </summary>
        public int loadLogoProject(string sBaseAddr)
        {
            // Codes: -1 bad folder, -2 missing config or image folder, -3 any exception while
            // parsing, -4 main logo image file missing or unreadable.
            if (string.IsNullOrEmpty(sBaseAddr) || !Directory.Exists(sBaseAddr))
                return -1;
            m_sBaseAddr = sBaseAddr;

            string sLogoConfig = sBaseAddr + @"/LogoConfig.xml";
            string sImageDir = sBaseAddr + getImageDir();
            if (!File.Exists(sLogoConfig) || !Directory.Exists(sImageDir))
                return -2;

            try
            {
                XmlDocument xml = new XmlDocument();
                xml.Load(sLogoConfig);

                // A missing MainLogo element gives null here, and the cast and attribute reads in
                // loadMainItem then throw, which ends as -3.
                XmlNode nodeMain = xml.SelectSingleNode("/LogoProject/MainLogo");
                if (loadMainItem(nodeMain) < 0)
                    return -4;

                XmlNodeList listNode = xml.SelectNodes("/LogoProject/AppendLogo");
                foreach (XmlNode node in listNode)
                {
                    AppendLogoItem item = new AppendLogoItem();
                    // A failing append entry is dropped and loading goes on; loadAppendItem adds
                    // the item to m_listAppendLogo itself, and only on success.
                    if (loadAppendItem(node, ref item) < 0)
                        continue;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
                return -3;
            }
            return 0;
        }

        private int loadMainItem(XmlNode mainNode)
        {
            XmlElement xmlMain = (XmlElement)mainNode;
            m_mainLogoItem.nSeriesIndex = int.Parse(xmlMain.GetAttribute("SeriesIndex"));
            m_mainLogoItem.nDeviceIndex = int.Parse(xmlMain.GetAttribute("DeviceIndex"));
            m_mainLogoItem.bHMIPlus = Convert.ToBoolean(xmlMain.GetAttribute("HMIPlus"));
            m_mainLogoItem.sSize = xmlMain.GetAttribute("Size");
            m_mainLogoItem.image = new LogoImageItem();
            // The Image element must be the first child, which is where saveImageItem puts it.
            XmlNode nodeImage = mainNode.FirstChild;
            if (loadImageItem(nodeImage, ref m_mainLogoItem.image) < 0)
                return -1;
            return 0;
        }

        private int loadAppendItem(XmlNode appendNode, ref AppendLogoItem appendItem)
        {
            XmlElement xmlAppend = (XmlElement)appendNode;
            appendItem.nDeviceIndex = int.Parse(xmlAppend.GetAttribute("DeviceIndex"));
            appendItem.sSize = xmlAppend.GetAttribute("Size");
            appendItem.bIsCustom = Convert.ToBoolean(xmlAppend.GetAttribute("IsCustom"));
            // Non-custom items, and custom ones with no Image child, keep a null image, which
            // saveAppendLogo writes back without an Image child.
            if (appendItem.bIsCustom)
            {
                XmlNode nodeImage = appendNode.FirstChild;
                if (nodeImage != null)
                {
                    appendItem.image = new LogoImageItem();
                    if (loadImageItem(nodeImage, ref appendItem.image) < 0)
                        return -1;
                }
            }
            m_listAppendLogo.Add(appendItem);
            return 0;
        }

        private int loadImageItem(XmlNode imageNode, ref LogoImageItem imageItem)
        {
            XmlElement xmlImage = (XmlElement)imageNode;
            imageItem.sMd5 = xmlImage.GetAttribute("MD5");
            imageItem.sExtension = xmlImage.GetAttribute("Extension");
            // GetAttribute returns an empty string for a missing attribute, so int.Parse throws
            // and the whole load reports -3.
            imageItem.nRotateCount = int.Parse(xmlImage.GetAttribute("RotateCount"));
            imageItem.nStartX = int.Parse(xmlImage.GetAttribute("StartX"));
            imageItem.nStartY = int.Parse(xmlImage.GetAttribute("StartY"));
            imageItem.nWidth = int.Parse(xmlImage.GetAttribute("Width"));
            imageItem.nHeight = int.Parse(xmlImage.GetAttribute("Height"));
            // Items sharing a key decode the file once and share one cached picture.
            if (!m_dicImage.ContainsKey(imageItem.sMd5))
            {
                // For example, base "proj" and key "abc" give "proj/Source/Image/abc".
                string sImagePath = m_sBaseAddr + getImageDir() + imageItem.sMd5;
                if (!File.Exists(sImagePath))
                    return -1;
                PictureBox pb = new PictureBox();
                pb.SizeMode = PictureBoxSizeMode.Zoom;
                // The key has no extension, so the picture's type comes from its Extension.
                if (@".ppm" == imageItem.sExtension)
                {
                    Bitmap image = null;
                    if (PictureProcessingForm.loadPpmFile(sImagePath, ref image) < 0)
                        return -2;
                    pb.Image = image;
                }
                else
                    pb.Load(sImagePath);
                m_dicImage.Add(imageItem.sMd5, pb.Image);
            }
            return 0;
        }

        private int saveImage(string sKey, Image image, string sExtension)
        {
            if (string.IsNullOrEmpty(sKey) || null == image)
                return -1;
            // m_listSaveImage makes each key write at most once per save, however many items share
            // it.
            if (m_listSaveImage.Contains(sKey))
                return 0;
            string sImagePath = m_sBaseAddr + getImageDir() + sKey;
            // A file already named by this key is kept as is, not rewritten.
            if (!File.Exists(sImagePath))
            {
                if (PictureProcessingForm.saveImage(image, sImagePath, sExtension) < 0)
                    return -2;
            }
            m_listSaveImage.Add(sKey);
            return 0;
        }

        private int saveImageItem(XmlDocument xml, XmlNode parentNode, LogoImageItem item)
        {
            if (null == xml || null == parentNode || null == item)
                return -1;
            // The picture for every Image written must already be in m_dicImage; otherwise the
            // save stops with -2 before the config is written.
            if (!m_dicImage.ContainsKey(item.sMd5))
                return -2;
            XmlElement xmlNode = xml.CreateElement("Image");
            xmlNode.SetAttribute("MD5", item.sMd5);
            xmlNode.SetAttribute("Extension", item.sExtension);
            xmlNode.SetAttribute("RotateCount", item.nRotateCount.ToString());
            xmlNode.SetAttribute("StartX", item.nStartX.ToString());
            xmlNode.SetAttribute("StartY", item.nStartY.ToString());
            xmlNode.SetAttribute("Width", item.nWidth.ToString());
            xmlNode.SetAttribute("Height", item.nHeight.ToString());
            // The element is attached before its picture is written; if writing fails,
            // saveLogoProject returns before xml.Save, so the config file is unchanged while
            // pictures written earlier stay on disk.
            parentNode.AppendChild(xmlNode);
            if (saveImage(item.sMd5, m_dicImage[item.sMd5], item.sExtension) < 0)
                return -3;
            return 0;
        }

        private int saveMainLogo(XmlDocument xml, XmlNode rootNode)
        {
            if (null == xml || null == rootNode)
                return -1;

            XmlElement xmlNode = xml.CreateElement("MainLogo");
            xmlNode.SetAttribute("SeriesIndex", m_mainLogoItem.nSeriesIndex.ToString());
            xmlNode.SetAttribute("DeviceIndex", m_mainLogoItem.nDeviceIndex.ToString());
            xmlNode.SetAttribute("Size", m_mainLogoItem.sSize);
            xmlNode.SetAttribute("HMIPlus", m_mainLogoItem.bHMIPlus.ToString());
            // A null image writes a MainLogo element with no Image child.
            if (null != m_mainLogoItem.image)
            {
                if (saveImageItem(xml, xmlNode, m_mainLogoItem.image) < 0)
                    return -2;
            }
            rootNode.AppendChild(xmlNode);
            return 0;
        }

        private int saveAppendLogo(XmlDocument xml, XmlNode rootNode)
        {
            if (null == xml || null == rootNode)
                return -1;

            // Elements are appended in list order, which is the order loadLogoProject reads them
            // back.
            foreach (AppendLogoItem item in m_listAppendLogo)
            {
                XmlElement xmlNode = xml.CreateElement("AppendLogo");
                xmlNode.SetAttribute("DeviceIndex", item.nDeviceIndex.ToString());
                xmlNode.SetAttribute("Size", item.sSize.ToString());
                xmlNode.SetAttribute("IsCustom", item.bIsCustom.ToString());
                // Non-custom items normally carry a null image and so get no Image child.
                if (null != item.image)
                {
                    if (saveImageItem(xml, xmlNode, item.image) < 0)
                        return -2;
                }
                rootNode.AppendChild(xmlNode);
            }
            return 0;
        }

        /// <summary>
        /// 保存Logo工程到工程文件夹
        /// </summary>
        public int saveLogoProject(string sBaseAddr)
        {
            if (string.IsNullOrEmpty(sBaseAddr) || !Directory.Exists(sBaseAddr))
                return -1;
            // Cleared so that every save checks the image files again, even when saving to the
            // same folder twice.
            m_listSaveImage.Clear();
            m_sBaseAddr = sBaseAddr;
            string sLogoConfig = sBaseAddr + @"/LogoConfig.xml";
            string sImageDir = sBaseAddr + getImageDir();
            // Creates any missing parent folders and does nothing if the folder already exists.
            Directory.CreateDirectory(sImageDir);

            XmlDocument xml = new XmlDocument();
            XmlDeclaration xmldecl = xml.CreateXmlDeclaration("1.0", "utf-8", null);
            xml.AppendChild(xmldecl);
            XmlElement root = xml.CreateElement("", "LogoProject", "");
            xml.AppendChild(root);

            // Any failure here returns before xml.Save, so a partly built document is never
            // written.
            if (saveMainLogo(xml, root) < 0)
                return -2;
            if (saveAppendLogo(xml, root) < 0)
                return -3;
            // Overwrites an existing LogoConfig.xml.
            xml.Save(sLogoConfig);
            return 0;
        }

        /// <summary>
        /// Has both a leading and a trailing slash, so it goes between a base folder and a key.
        /// </summary>
        public string getImageDir()
        {
            return "/Source/Image/";
        }

        public MainLogoItem m_mainLogoItem = new MainLogoItem();
        public List<AppendLogoItem> m_listAppendLogo = new List<AppendLogoItem>();
        /// <summary>
        /// Not cleared by loadLogoProject, so pictures from an earlier load stay cached and can be
        /// found by key.
        /// </summary>
        public Dictionary<string, Image> m_dicImage = new Dictionary<string, Image>();
        /// <summary>
        /// Holds the keys already written during the current saveLogoProject call.
        /// </summary>
        private List<string> m_listSaveImage = new List<string>();
    }
}
