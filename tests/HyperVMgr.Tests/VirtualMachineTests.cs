/*
 * Checks import, the machine listing, the processor summary and output validation on the host.
 * Tests import definitions with Files.Import and match the library's XML strings by exact
 * substring, so element order and CDATA wrapping are part of what is tested. The last test calls
 * the management service and a machine directly, to give ValidateOutput a failed job and a
 * rejected request.
 */
using System;
using System.IO;
using System.Management;
using HyperVMgr;
using Xunit;
using static HyperVMgr.Tests.Files;

namespace HyperVMgr.Tests
{
    public class VirtualMachineTests
    {
        [Fact]
        public void ImportVirtualSystemExRegistersTheDefinitionUnderTheNewName()
        {
            string guid = Import(NewFolder(), "imported");

            // The new name replaces the definition's own name, defined, and appears as ElementName
            // directly after the ID.
            Assert.Contains("<ID>" + guid + "</ID><ElementName><![CDATA[imported]]></ElementName>", cHyperVVmData.FindAllVmsAndData());
        }

        [Fact]
        public void ImportVirtualSystemExOfAMissingDefinitionThrows()
        {
            string package = NewFolder();

            // No definition file is written, so the import fails; any exception type is accepted.
            Assert.ThrowsAny<Exception>(() => CImportVirtualSystemEx.ImportVirtualSystemEx_Vs(package + "/Virtual Machines/none.xml", package, false, null));
        }

        [Fact]
        public void FindAllVmsAndDataListsEachMachineButTheHost()
        {
            string package = NewFolder();
            string guid = Import(package, null);

            string listing = cHyperVVmData.FindAllVmsAndData();

            Assert.StartsWith("<Vm><VmName>", listing);
            // Element order within VmName is fixed: ID, ElementName, EnabledState,
            // NumberofProcessors, VHDFile, SnapshotDataRoot. A freshly imported machine reports
            // state 3, and its snapshot root is the Snapshots folder inside the package.
            Assert.Contains("<VmName><ID>" + guid + "</ID><ElementName><![CDATA[defined]]></ElementName><EnabledState>3</EnabledState>"
                + "<NumberofProcessors>2</NumberofProcessors><VHDFile><![CDATA[C:\\" + guid + ".vhd]]></VHDFile><SnapshotDataRoot><![CDATA[" + package + "\\Snapshots]]></SnapshotDataRoot></VmName>", listing);
            // The host itself, whose ID would be the machine name, must not appear among the
            // listed machines.
            Assert.DoesNotContain("<ID>" + Environment.MachineName + "</ID>", listing);
        }

        [Fact]
        public void SummaryGivesTheNumberOfProcessors()
        {
            string guid = Import(NewFolder(), null);

            // Both calls return only the processor count as a single element for the same GUID.
            Assert.Equal("<NumberofProcessors>2</NumberofProcessors>", GetSummaryInformationClass.GetVmStatusData(guid));
            Assert.Equal("<NumberofProcessors>2</NumberofProcessors>", cHyperVVmData.GetAllVmsOtherProp(guid));
        }

        [Fact]
        public void IsHyperVInstallReadsTheRegistryMarker()
        {
            Assert.True(cHyperVUtility.IsHyperVInstall());
        }

        [Fact]
        public void ValidateOutputThrowsWithTheJobsErrorDescription()
        {
            ManagementScope scope = new ManagementScope(cHyperVUtility.GetManagementScope());
            ManagementObject service = cHyperVUtility.GetVirtualMachineManagementService(scope);
            ManagementBaseObject inParams = service.GetMethodParameters("ImportSystemDefinition");
            // The definition path names a file that is never written, so the import's job fails.
            inParams["SystemDefinitionFile"] = Path.Combine(NewFolder(), "missing.xml");
            ManagementBaseObject failedJob = service.InvokeMethod("ImportSystemDefinition", inParams, null);

            // With the defaults, ValidateOutput throws with a message naming the missing file.
            // With both flags false it returns 4096 instead of throwing.
            Assert.Contains("missing.xml", Assert.Throws<ManagementException>(() => cHyperVUtility.ValidateOutput(failedJob, scope)).Message);
            Assert.Equal(4096u, cHyperVUtility.ValidateOutput(failedJob, scope, false, false));

            ManagementObject vm = cHyperVUtility.GetTargetComputerByGuid(Import(NewFolder(), null), scope);
            ManagementBaseObject stateParams = vm.GetMethodParameters("RequestStateChange");
            // The machine rejects state 5, and ValidateOutput then throws with the plain message
            // The method call failed.
            stateParams["RequestedState"] = 5;
            ManagementBaseObject rejected = vm.InvokeMethod("RequestStateChange", stateParams, null);

            Assert.Equal("The method call failed.", Assert.Throws<ManagementException>(() => cHyperVUtility.ValidateOutput(rejected, scope)).Message);
        }
    }
}
