using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using HyperVMgr;
using Xunit;

// One stand-in host serves the whole test process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HyperVMgr.Tests
{
    static class Files
    {
        internal static bool IsV2
        {
            get { return Environment.OSVersion.Version >= new Version(6, 2); }
        }

        internal static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "hvm-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        internal static string Write(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// Writes a definition of a machine with a GUID of its own, two processors and one disk into
        /// package\Virtual Machines, and imports it through the library under newName.
        /// </summary>
        internal static string Import(string package, string newName)
        {
            string guid = Guid.NewGuid().ToString().ToUpperInvariant();
            string definition = Write(package + "/Virtual Machines/" + guid + ".xml",
                "<configuration><name>defined</name><id>" + guid + "</id><processors>2</processors><pathname>C:\\" + guid + ".vhd</pathname></configuration>");
            Assert.Equal(guid, CImportVirtualSystemEx.ImportVirtualSystemEx_Vs(definition, package, false, newName));
            return guid;
        }

        /// <summary>The machine's VmName element in the library's listing, or null.</summary>
        internal static XElement Listed(string guid)
        {
            return XElement.Parse(cHyperVVmData.FindAllVmsAndData()).Elements("VmName").FirstOrDefault(vm => (string)vm.Element("ID") == guid);
        }
    }
}
