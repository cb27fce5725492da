/*
 * Checks the library's direct edits of machine definition files. Each test writes a small XML file
 * into a fresh temp folder with Files.Write, calls one static library method on it, then reloads
 * the file with Load or Text to see which elements changed. The disk path test also reads IsV2,
 * because whether config.xml is rewritten depends on the OS version.
 */
using System;
using System.IO;
using System.Xml;
using HyperVMgr;
using Xunit;
using static HyperVMgr.Tests.Files;

namespace HyperVMgr.Tests
{
    public class DefinitionFileTests
    {
        /// <summary>
        /// Reads the file from disk on each call, so assertions see what the library saved, not the
        /// text the test wrote.
        /// </summary>
        static XmlDocument Load(string path)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(path);
            return doc;
        }

        static string Text(string path, string xpath)
        {
            // SelectSingleNode returns null when xpath matches nothing, so a missing element fails
            // the test with NullReferenceException instead of comparing null.
            return Load(path).SelectSingleNode(xpath).InnerText;
        }

        [Fact]
        public void GetAllVhdFromXmlListsOnlyDiskPaths()
        {
            // The .vhdx path is nested under x, which shows the lookup reaches descendants and not
            // only direct children of configuration.
            string file = Write(Path.Combine(NewFolder(), "vm.xml"),
                @"<configuration><pathname>C:\a.vhd</pathname><pathname>C:\b.iso</pathname><x><pathname>C:\c.vhdx</pathname></x></configuration>");

            // The expected result keeps the .vhd and .vhdx paths in document order, drops the
            // .iso, and wraps each kept path in CDATA inside VHD elements under a Vm root.
            Assert.Equal(@"<Vm><VHD><![CDATA[C:\a.vhd]]></VHD><VHD><![CDATA[C:\c.vhdx]]></VHD></Vm>",
                cHyperVVmData.GetAllVhdFromXml(file));
        }

        [Fact]
        public void ModifyVirtualDiskPathChangesFirstMatchAndConfigXmlBefore62()
        {
            // The test writes files with forward slashes but passes the method a backslash path;
            // on Windows both spellings name the same files.
            string package = NewFolder() + @"\PKG";
            string config = Write(package + "/config.xml",
                @"<configuration><vhd><source>C:\OLD.vhd</source></vhd></configuration>");
            string definition = Write(package + "/Virtual Machines/vm.xml",
                @"<configuration><pathname>C:\keep.vhd</pathname><pathname>c:\old.vhd</pathname><pathname>C:\OLD.vhd</pathname></configuration>");

            // Only the second pathname changes. It equals C:\OLD.vhd when case is ignored. The
            // third, an exact match, stays as it is, so only the first match is replaced.
            Assert.Equal(0u, CModifyVirtualWithXml.ModifyVirtualDiskPath(package + @"\Virtual Machines\vm.xml", @"C:\OLD.vhd", @"E:\new.vhd"));

            XmlNodeList paths = Load(definition).SelectNodes("//pathname");
            Assert.Equal(@"C:\keep.vhd", paths[0].InnerText);
            Assert.Equal(@"E:\new.vhd", paths[1].InnerText);
            Assert.Equal(@"C:\OLD.vhd", paths[2].InnerText);
            // The vhd/source in config.xml beside Virtual Machines is rewritten only below version
            // 6.2; from 6.2 on it keeps the old path.
            Assert.Equal(IsV2 ? @"C:\OLD.vhd" : @"E:\new.vhd", Text(config, "/configuration/vhd/source"));
        }

        [Fact]
        public void ModifyExpxmlCopyVmStorageSetsOnlyCopyVmStorageToTrue()
        {
            // Both boolean PROPERTY elements start as FALSE under one export settings instance.
            string file = Write(Path.Combine(NewFolder(), "vm.exp"),
                "<DECLARATIONS><DECLGROUP><VALUE.OBJECT><INSTANCE CLASSNAME=\"Msvm_VirtualSystemExportSettingData\">" +
                "<PROPERTY NAME=\"CopyVmRuntimeInformation\" TYPE=\"boolean\"><VALUE>FALSE</VALUE></PROPERTY>" +
                "<PROPERTY NAME=\"CopyVmStorage\" TYPE=\"boolean\"><VALUE>FALSE</VALUE></PROPERTY>" +
                "</INSTANCE></VALUE.OBJECT></DECLGROUP></DECLARATIONS>");

            Assert.Equal(0u, CModifyVirtualWithXml.ModifyExpxmlCopyVmStorage(file));

            // The property is picked by its NAME attribute: CopyVmStorage becomes TRUE while its
            // neighbour CopyVmRuntimeInformation stays FALSE.
            Assert.Equal("TRUE", Text(file, "//PROPERTY[@NAME='CopyVmStorage']/VALUE"));
            Assert.Equal("FALSE", Text(file, "//PROPERTY[@NAME='CopyVmRuntimeInformation']/VALUE"));
        }

        [Fact]
        public void ModifySnapshotsInConfigXmlReplacesMatchingGuid()
        {
            string file = Write(Path.Combine(NewFolder(), "config.xml"),
                "<configuration><global_settings><snapshots><list><size>2</size>" +
                "<node0><guid>A</guid></node0><node1><guid>B</guid></node1></list></snapshots></global_settings></configuration>");

            // Only the node whose guid equals B is rewritten to C; node0 keeps A.
            Assert.Equal(0u, CModifyVirtualWithXml.ModifySnapshotsInConfigXml(file, "B", "C"));

            Assert.Equal("A", Text(file, "//node0/guid"));
            Assert.Equal("C", Text(file, "//node1/guid"));
        }

        [Fact]
        public void ModifySnapshotsInConfigXmlWithoutSizeGivesFiveAndKeepsFile()
        {
            // The document has no snapshots/list/size, so the method returns 5. The file is not
            // saved, and its text comes back unchanged, newline and indentation included.
            string original = "<configuration>\n  <global_settings/>\n</configuration>";
            string file = Write(Path.Combine(NewFolder(), "config.xml"), original);

            Assert.Equal(5u, CModifyVirtualWithXml.ModifySnapshotsInConfigXml(file, "A", "B"));

            Assert.Equal(original, File.ReadAllText(file));
        }
    }
}
