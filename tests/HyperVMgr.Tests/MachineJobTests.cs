/*
 * Exercises the library's calls on machines held by the host's WMI virtualization service. Most
 * tests import a fresh machine with Files.Import, act on it by its GUID, and read the outcome back
 * through Files.Listed, which parses the library's XML listing. Scope builds a ManagementScope
 * from the library's scope path, so tests can fetch the management service and machine objects
 * themselves. Failure cases check what the library gives back for unknown GUIDs or unsupported
 * input: a return code, null, or an exception.
 */
using System;
using System.IO;
using System.Management;
using HyperVMgr;
using Xunit;
using static HyperVMgr.Tests.Files;

namespace HyperVMgr.Tests
{
    public class MachineJobTests
    {
        static ManagementScope Scope()
        {
            // Each call makes a new scope object from the same path string.
            return new ManagementScope(cHyperVUtility.GetManagementScope());
        }

        [Fact]
        public void ChangeVmStateStartsAndStopsAndRejectsOtherStatesAndMachines()
        {
            string guid = Import(NewFolder(), null);

            // Requesting state 2 twice returns 0 both times, so asking for the state the machine
            // already has is not an error. The listing's EnabledState follows each request.
            Assert.Equal(0, cHyperVVmData.ChangeVmState(guid, 2));
            Assert.Equal("2", (string)Listed(guid).Element("EnabledState"));
            Assert.Equal(0, cHyperVVmData.ChangeVmState(guid, 2));
            Assert.Equal(0, cHyperVVmData.ChangeVmState(guid, 3));
            Assert.Equal("3", (string)Listed(guid).Element("EnabledState"));

            // State 4 and a GUID with no machine give -1 instead of throwing.
            Assert.Equal(-1, cHyperVVmData.ChangeVmState(guid, 4));
            Assert.Equal(-1, cHyperVVmData.ChangeVmState(Guid.NewGuid().ToString(), 2));
        }

        [Fact]
        public void ModifyVirtualSystemRenamesTheMachine()
        {
            string guid = Import(NewFolder(), null);

            ModifyVirtualSystemClass.ModifyVirtualSystem(guid, "renamed");

            Assert.Equal("renamed", (string)Listed(guid).Element("ElementName"));
        }

        [Fact]
        public void ModifyVirtualSystemV2RenamesTheMachine()
        {
            string guid = Import(NewFolder(), null);
            ManagementScope scope = Scope();

            // The V2 form takes the scope, the management service and the machine object, all
            // looked up beforehand, along with the GUID and the new name.
            CImportVirtualSystemEx.ModifyVirtualSystemV2(scope, cHyperVUtility.GetVirtualMachineManagementService(scope),
                cHyperVUtility.GetTargetComputerByGuid(guid, scope), guid, "renamed v2");

            Assert.Equal("renamed v2", (string)Listed(guid).Element("ElementName"));
        }

        [Fact]
        public void ExportedDefinitionImportsAgain()
        {
            // The machine is imported under the name exported, so the export lands in a subfolder
            // of that name under folder.
            string guid = Import(NewFolder(), "exported");
            string folder = NewFolder();

            Assert.Equal(0u, CExportVirtualSystemExConfigOnly.ExportVirtualSystemExConfigOnly(guid, folder));

            // From version 6.2 the definition is written as GUID.xml, and before that as GUID.exp,
            // under exported\Virtual Machines in the target folder.
            string definition = Path.Combine(folder, "exported", "Virtual Machines", guid + (IsV2 ? ".xml" : ".exp"));
            Assert.True(File.Exists(definition));
            // Only the .exp form carries the export settings: 1 leaves the snapshots out.
            Assert.True(IsV2 || File.ReadAllText(definition).Contains("<PROPERTY NAME=\"CopySnapshotConfiguration\" TYPE=\"sint32\"><VALUE>1</VALUE>"));
            // Exporting an unknown GUID returns 32773 instead of throwing.
            Assert.Equal(32773u, CExportVirtualSystemExConfigOnly.ExportVirtualSystemExConfigOnly(Guid.NewGuid().ToString(), folder));
            // The machine is destroyed first so the same GUID can be imported again from the
            // exported package; the re-imported listing still names the original disk path.
            CImportVirtualSystemEx.DestroyVirtualSystem(guid);
            Assert.Equal(guid, CImportVirtualSystemEx.ImportVirtualSystemEx_Vs(definition, Path.Combine(folder, "exported"), false, null));
            Assert.Equal("<VHDFile><![CDATA[C:\\" + guid + ".vhd]]></VHDFile>", Listed(guid).Element("VHDFile").ToString());
        }

        [Fact]
        public void DestroyVirtualSystemRemovesTheMachine()
        {
            string guid = Import(NewFolder(), null);

            // After removal the machine is gone from both the listing and the WMI lookup, and a
            // second destroy returns 32773 instead of 0.
            Assert.Equal(0u, CImportVirtualSystemEx.DestroyVirtualSystem(guid));

            Assert.Null(Listed(guid));
            Assert.Null(cHyperVUtility.GetTargetComputerByGuid(guid, Scope()));
            Assert.Equal(32773u, CImportVirtualSystemEx.DestroyVirtualSystem(guid));
        }

        [Fact]
        public void LookupsFindTheMachineItsSettingsAndResources()
        {
            string guid = Import(NewFolder(), null);
            ManagementScope scope = Scope();

            // The machine object's Name property is its GUID. An unknown GUID gives null, not an
            // exception.
            ManagementObject vm = cHyperVUtility.GetTargetComputerByGuid(guid, scope);
            Assert.Equal(guid, (string)vm["Name"]);
            Assert.Null(cHyperVUtility.GetTargetComputerByGuid(Guid.NewGuid().ToString(), scope));

            // The settings object's InstanceID is the GUID prefixed with Microsoft:.
            Assert.Equal("Microsoft:" + guid, (string)cHyperVUtility.GetVirtualSystemSettingData(vm)["InstanceID"]);

            // A resource is chosen by its resource type plus either a subtype string or an
            // OtherResourceType value. The disk's Connection array holds the single path from the
            // definition.
            Assert.Equal(new[] { "C:\\" + guid + ".vhd" },
                (string[])cHyperVUtility.GetResourceAllocationSettingData(vm, 21, "Microsoft Virtual Hard Disk", null)["Connection"]);
            Assert.Equal((ushort)1,
                cHyperVUtility.GetResourceAllocationSettingData(vm, 1, null, OtherResourceType.DisketteController)["ResourceType"]);
        }

        [Fact]
        public void GetResourceAllocationsettingDataDefaultGivesTheDefaultTemplateOfTheMatchingPool()
        {
            ManagementScope scope = Scope();

            // No machine is involved here: the default template comes from the host's pool for
            // resource type 31 and the given subtype.
            ManagementObject disk = cHyperVUtility.GetResourceAllocationsettingDataDefault(scope, 31, "Microsoft:Hyper-V:Virtual Hard Disk", null);
            Assert.Equal("Microsoft:Definition\\Default", (string)disk["InstanceID"]);
            Assert.Equal((ushort)31, disk["ResourceType"]);

            // The other resource type is passed already wrapped in single quotes here, while
            // GetResourceAllocationSettingData above takes it bare.
            ManagementObject diskette = cHyperVUtility.GetResourceAllocationsettingDataDefault(scope, 1, null, "'" + OtherResourceType.DisketteController + "'");
            Assert.Equal("Microsoft:Definition\\Default", (string)diskette["InstanceID"]);
            Assert.Equal(OtherResourceType.DisketteController, (string)diskette["OtherResourceType"]);

            // A subtype with no matching pool gives null.
            Assert.Null(cHyperVUtility.GetResourceAllocationsettingDataDefault(scope, 31, "Microsoft:Hyper-V:Synthetic DVD Drive", null));
        }

        [Fact]
        public void GetPlannedVirtualMachineFindsByNameOrNamesWhatIsMissing()
        {
            ManagementScope scope = Scope();
            // The GUID in the name keeps it apart from any other planned machine on the host.
            string name = "planned " + Guid.NewGuid();
            ManagementObject service = cHyperVUtility.GetVirtualMachineManagementService(scope);
            // The planned machine is created by calling ImportSystemDefinition on the service
            // directly, with only a name in the definition, and ValidateOutput checks the call's
            // result.
            ManagementBaseObject inParams = service.GetMethodParameters("ImportSystemDefinition");
            inParams["SystemDefinitionFile"] = Write(Path.Combine(NewFolder(), "planned.xml"), "<configuration><name>" + name + "</name></configuration>");
            cHyperVUtility.ValidateOutput(service.InvokeMethod("ImportSystemDefinition", inParams, null), scope);

            Assert.Equal(name, (string)cHyperVUtility.GetPlannedVirtualMachine(name, scope)["ElementName"]);

            // An absent name throws ManagementException, and its message names the
            // Msvm_PlannedComputerSystem class and the name with its quotes intact.
            string message = Assert.Throws<ManagementException>(() => cHyperVUtility.GetPlannedVirtualMachine("absent \"vm\"", scope)).Message;
            Assert.Contains("Msvm_PlannedComputerSystem", message);
            Assert.Contains("absent \"vm\"", message);
        }
    }
}
