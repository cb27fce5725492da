using System;
using System.IO;
using HyperVMgr;

namespace HyperVMgr.Example
{
    /// <summary>
    /// Takes a definition file, which lies in a package's "Virtual Machines" folder, and a folder,
    /// and runs the library's jobs on the machine it defines: import, list, start, rename, export
    /// into the folder, destroy and list again.
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: HyperVMgr.Example <definition file> <export folder>");
                return 2;
            }
            string definition = Path.GetFullPath(args[0]);
            string package = Path.GetDirectoryName(Path.GetDirectoryName(definition));

            string guid = CImportVirtualSystemEx.ImportVirtualSystemEx_Vs(definition, package, false, null);
            Console.WriteLine("Imported: " + guid);
            Console.WriteLine("Listing: " + cHyperVVmData.FindAllVmsAndData());
            Console.WriteLine("Started: " + cHyperVVmData.ChangeVmState(guid, 2));
            ModifyVirtualSystemClass.ModifyVirtualSystem(guid, "example-renamed");
            Console.WriteLine("Renamed to example-renamed");
            Console.WriteLine("Exported into " + args[1] + ": " + CExportVirtualSystemExConfigOnly.ExportVirtualSystemExConfigOnly(guid, args[1]));
            Console.WriteLine("Destroyed: " + CImportVirtualSystemEx.DestroyVirtualSystem(guid));
            Console.WriteLine("Listing: " + cHyperVVmData.FindAllVmsAndData());
            return 0;
        }
    }
}
