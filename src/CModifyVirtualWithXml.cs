/*
 * Rewrites virtual hard disk paths, and one storage-copy flag, inside Hyper-V virtual machine
 * definition files by loading each file into an XmlDocument, editing matching nodes and saving it
 * back in place. ModifyVirtualDiskPath is the entry point for path changes. On OS version 6.2 and
 * later it edits pathname elements only. On earlier versions it first patches a config.xml two
 * folders above the given file, then picks the pathname or VALUE.ARRAY editor by file extension.
 * Once past their early exits, the editors save the file even when nothing matched.
 */
using System;
using System.Linq;
using System.Xml;

namespace HyperVMgr
{
    public class CModifyVirtualWithXml
    {
        public CModifyVirtualWithXml()
        {
        }

        /// <summary>
        /// Does nothing when vmPathFolder holds no config.xml. Otherwise each source child of
        /// /configuration/vhd whose text equals vmOldDiskPath exactly, letter case included, is set
        /// to vmNewDiskPath.
        /// </summary>
        private static void ModifyConfigxmlDiskPath(string vmPathFolder, string vmOldDiskPath, string vmNewDiskPath)
        {
            XmlDocument doc = new XmlDocument();
            string strConfigxml = vmPathFolder + @"\config.xml";
            if(!System.IO.File.Exists(strConfigxml))
            {
                return;
            }
            doc.Load(strConfigxml);

            XmlNodeList nodelist = ((XmlNode)doc.SelectSingleNode("/configuration/vhd")).ChildNodes;
            foreach (XmlNode subNode in nodelist)
            {
                if (subNode.Name == "source" && subNode.InnerText.Equals(vmOldDiskPath))
                {
                    subNode.InnerText = vmNewDiskPath;
                }
            }
            doc.Save(strConfigxml);

            return ;
        }


        /// <summary>
        /// Replaces the text of the first pathname element at any depth that equals vmOldDiskPath,
        /// ignoring case, then stops, so later duplicates keep the old path. The file is saved
        /// whether or not a match was found, and the result is 0.
        /// </summary>
        static uint ModifyXmlDiskPath_V2(string strVmXmlFile, string vmOldDiskPath, string vmNewDiskPath)
        {
            bool foundSysDiskNode = false;
            XmlDocument doc = new XmlDocument();
            doc.Load(strVmXmlFile);
            XmlNodeList xnList = doc.SelectNodes("//pathname");
            foreach (XmlNode xn in xnList)
            {
                foundSysDiskNode = xn.InnerText.Equals(vmOldDiskPath, StringComparison.OrdinalIgnoreCase);
                if (foundSysDiskNode)
                {
                    xn.InnerText = vmNewDiskPath;
                    break;
                }
            }
            doc.Save(strVmXmlFile);
            return 0;
        }


        /// <summary>
        /// In a CIM-XML declaration document, sets the first child of every CopyVmStorage PROPERTY
        /// from exactly FALSE to TRUE. Any other text is left as it is. Returns 0.
        /// </summary>
        public static uint ModifyExpxmlCopyVmStorage(string strVmXmlPath)
        {
            uint fRet = 0;
            XmlDocument doc = new XmlDocument();

            doc.Load(strVmXmlPath);
            XmlNodeList xnList = doc.SelectNodes("/DECLARATIONS/DECLGROUP/VALUE.OBJECT/INSTANCE/PROPERTY[@NAME='CopyVmStorage']");
            foreach (XmlNode xn in xnList)
            {
                XmlElement xe = (XmlElement)xn;
                XmlNode xeChild = xn.ChildNodes.Item(0);
                if (xeChild.InnerText == "FALSE")
                {
                    xeChild.InnerText = "TRUE";
                }
            }
            doc.Save(strVmXmlPath);

            return fRet;
        }



        /// <summary>
        /// Walks each VALUE.ARRAY in document order and replaces the first VALUE child whose text
        /// contains .vhd (which .vhdx paths also do) with vmNewDiskPath, then ends the search. The
        /// choice rests on that substring alone. Returns 0.
        /// </summary>
        static uint ModifyExpxmlDiskPath(string strVmXmlPath, string vmOldDiskPath, string vmNewDiskPath)
        {
            uint fRet = 0;
            XmlDocument doc = new XmlDocument();
            bool nameRes = false;

            doc.Load(strVmXmlPath);
            bool bHasOldDiskPath = false;
            XmlNodeList VALUEARRAYxnList = doc.SelectNodes("//VALUE.ARRAY");
            foreach (XmlNode VALUEARRAYxn in VALUEARRAYxnList)
            {
                XmlNodeList VALUExnList = ((XmlNode)VALUEARRAYxn).ChildNodes;
                foreach (XmlNode VALUExn in VALUExnList)
                {
                    if (VALUExn.Name == "VALUE")
                    {
                        bHasOldDiskPath = VALUExn.InnerText.Contains(".vhd");
                        if (bHasOldDiskPath)
                        {
                            VALUExn.InnerText = vmNewDiskPath;
                            nameRes = true;
                            break;
                        }
                    }
                }
                if (nameRes)
                {
                    break;
                }
            }
            doc.Save(strVmXmlPath);

            return fRet;

        }


        /// <summary>
        /// The list size element gives the count n, and node0 to node{n-1} are checked in order, so
        /// a size of 3 checks node0, node1 and node2. The first guid that equals strOldGUID,
        /// case-sensitively, becomes strNewGUID. Returns 5 without saving when size is absent,
        /// otherwise 0.
        /// </summary>
        public static uint ModifySnapshotsInConfigXml(string strVmXmlPath, string strOldGUID, string strNewGUID)
        {
            uint fRet = 0;
            int nOldBackCount = 0;
            bool nameRes = false;
            XmlDocument doc = new XmlDocument();

            doc.Load(strVmXmlPath);

            XmlNode nSnapShotCount = doc.SelectSingleNode(@"/configuration/global_settings/snapshots/list/size");
            if (nSnapShotCount != null)
            {
                nOldBackCount = int.Parse(nSnapShotCount.InnerText);
            }
            else
            {
                return 5;
            }
            for (int i = 0; i < nOldBackCount; i++)
            {
                string node = string.Format(@"/configuration/global_settings/snapshots/list/node{0}/guid", i);

                XmlNode nGuidNode = doc.SelectSingleNode(node);
                if (strOldGUID.Equals(nGuidNode.InnerText))
                {
                    nGuidNode.InnerText = strNewGUID;
                    nameRes = true;
                    break;
                }
                if (nameRes)
                {
                    break;
                }
            }
            doc.Save(strVmXmlPath);

            return fRet;
        }

        public static uint ModifyVirtualDiskPath(string strVmXmlPath, string vmOldDiskPath, string vmNewDiskPath)
        {
            System.OperatingSystem osInfo = System.Environment.OSVersion;
            if (osInfo.Version >= new Version(6, 2))//win8
            {
                return ModifyXmlDiskPath_V2(strVmXmlPath, vmOldDiskPath, vmNewDiskPath);
            }
            // Before 6.2, two trailing segments are stripped to reach the folder holding
            // config.xml: D:\VMs\Virtual Machines\vm.exp gives D:\VMs\Virtual Machines, then
            // D:\VMs. Each folder must exist, or that step is skipped.
            string vmPath = strVmXmlPath;
            //第一个文件夹向上跳转
            int n = vmPath.LastIndexOf('\\');
            if (n != -1)
            {
                vmPath = vmPath.Substring(0, n);
                if (System.IO.Directory.Exists(vmPath)) //第一个文件夹存在
                {
                    //第二个文件夹向上跳转
                    n = vmPath.LastIndexOf('\\');
                    if (n != -1)
                    {
                        vmPath = vmPath.Substring(0, n);
                        if (System.IO.Directory.Exists(vmPath)) //第二个文件夹存在
                        {
                            ModifyConfigxmlDiskPath(vmPath, vmOldDiskPath, vmNewDiskPath);
                        }
                    }
                }
            }
            // The given file is then edited by extension: .xml in any letter case as
            // pathname-based, anything else as a CIM-XML export. Only this call's code is
            // returned.
            if (System.IO.Path.GetExtension(strVmXmlPath).Equals(".xml", StringComparison.OrdinalIgnoreCase))
            {
                return ModifyXmlDiskPath_V2(strVmXmlPath, vmOldDiskPath, vmNewDiskPath);
            }
            else
            {
                return ModifyExpxmlDiskPath(strVmXmlPath, vmOldDiskPath, vmNewDiskPath);
            }

        }


    }
}
