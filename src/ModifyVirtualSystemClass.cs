/*
 * Renames a Hyper-V virtual machine by changing the ElementName of its settings object and passing
 * that object back to the WMI ModifyVirtualSystem method. The outcome is only written to trace
 * output; the caller gets no result.
 */
using System.Management;
using System.IO;
using System.Diagnostics;

namespace HyperVMgr
{
    public class ModifyVirtualSystemClass
    {
        public ModifyVirtualSystemClass()
        {
 
        }

        // The following example modifies virtual systems name its element name to given value.
        public static void ModifyVirtualSystem(string vmNameGuid, string vmNewName)
        {
            string managementScope = cHyperVUtility.GetManagementScope();
            ManagementScope scope = new ManagementScope(managementScope, null);

            ManagementObject virtualSystemService = cHyperVUtility.GetServiceObject(scope, "Msvm_VirtualSystemManagementService");

            // The parameter object must come from the service before ComputerSystem and
            // SystemsettingData can be filled in.
            ManagementBaseObject inParams = virtualSystemService.GetMethodParameters("ModifyVirtualSystem");

            ManagementObject targetVm = cHyperVUtility.GetTargetComputerByGuid(vmNameGuid, scope);

            // Set the target virtual system's path.
            //
            inParams["ComputerSystem"] = targetVm.Path.Path;

            ManagementObject vmsd = null;

            // Follows Msvm_SettingsDefineState from the machine, in the ManagedElement role, to
            // its settings data in the SettingData role.
            ManagementObjectCollection vmsds =
                  targetVm.GetRelated("Msvm_VirtualSystemSettingData",
                  "Msvm_SettingsDefineState",
                  null,
                  null,
                  "SettingData",
                  "ManagedElement", false, null);

            // Unlike GetVirtualSystemSetting, this keeps the last settings object returned rather
            // than the first.
            foreach (ManagementObject mo in vmsds)
            {
                vmsd = mo;
            }

            // Change Element Name
            vmsd["ElementName"] = vmNewName;

            // Set the configuration settings for the target virtual system.  Use the embedded instance.
            //
            inParams["SystemsettingData"] = vmsd.GetText(System.Management.TextFormat.CimDtd20);

            // Invoke the method and then display the job status.
            ManagementBaseObject outMethodResults = virtualSystemService.InvokeMethod("ModifyVirtualSystem", inParams, null);
            // 4096 means a job was started and is waited on through JobCompleted, and 0 means it
            // finished at once. Any other code, such as 32775, is traced as an error number.
            if ((uint)outMethodResults["ReturnValue"] == ReturnCode.Started)
            {
                if (cHyperVUtility.JobCompleted(outMethodResults, scope))
                {
                    Trace.WriteLine(string.Format("VM '{0}' was renamed successfully.", targetVm["ElementName"]));
                }
                else
                {
                    Trace.WriteLine("Failed to Modify VM");
                }
            }
            else if ((uint)outMethodResults["ReturnValue"] == ReturnCode.Completed)
            {
                Trace.WriteLine(string.Format("VM '{0}' was renamed successfully.", targetVm["ElementName"]));
            }
            else
            {
                Trace.WriteLine(string.Format("Failed to modify VM. Error {0}", outMethodResults["ReturnValue"]));
            }

            // Cleanup
            inParams.Dispose();
            outMethodResults.Dispose();
            targetVm.Dispose();
            virtualSystemService.Dispose();
        }

    }
}
