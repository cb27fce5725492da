/*
 * Fetches summary details of one Hyper-V virtual machine through the WMI GetSummaryInformation
 * method and renders them as XML fragments. GetVmStatusData is the only outside entry point. It
 * builds an instance, which binds a management scope and the Msvm_VirtualSystemManagementService
 * object. It then looks up the machine's settings object by GUID, requests summary code 4, and
 * releases the service and settings objects. The result is an empty string when the call does not
 * complete at once.
 */
using System;
using System.Text;
using System.Management;
using System.Diagnostics;

namespace HyperVMgr
{
    public class GetSummaryInformationClass
    {
        ManagementObject virtualSystemService;
        ManagementScope scope; 

        /// <summary>
        /// Private, so instances are created only by GetVmStatusData. scope and
        /// virtualSystemService are set here and are shared by the lookup and summary methods.
        /// </summary>
        GetSummaryInformationClass()
        {
            string managementScope = cHyperVUtility.GetManagementScope();
            scope = new ManagementScope(managementScope, null);

            virtualSystemService = cHyperVUtility.GetServiceObject(scope,
                "Msvm_VirtualSystemManagementService");
        }

        /// <summary>
        /// Returns the first Msvm_VirtualSystemSettingData linked to the machine through
        /// Msvm_SettingsDefineState, or null when there is none. Which of several comes first is up
        /// to WMI.
        /// </summary>
        private ManagementObject GetVirtualSystemSetting(string vmNameGuid)
        {
            ManagementObject targetVm = cHyperVUtility.GetTargetComputerByGuid(vmNameGuid, scope);
            ManagementObjectCollection vmsds =
                targetVm.GetRelated("Msvm_VirtualSystemSettingData",
                "Msvm_SettingsDefineState",
                null,
                null,
                "SettingData",
                "ManagedElement", false, null);
            ManagementObject vmsd = null;
            foreach (ManagementObject mo in vmsds)
            {
                vmsd = mo;
                break;
            }
            return vmsd;
        }

        /// <summary>
        /// Sends all settings object paths and requested codes in one call. Only a ReturnValue of
        /// Completed yields output; any other result gives an empty string. Output is grouped per
        /// summary, one fragment per requested code in request order, so codes {0, 4} for two
        /// machines give Name, processors, Name, processors.
        /// </summary>
        private string GetSummaryInformation(ManagementObject[] virtualSystemSettings, uint[] requestedInformation)
        {
            StringBuilder result = new StringBuilder("");

            // Invoke the method and display the summary information.
            ManagementBaseObject inParams = virtualSystemService.GetMethodParameters("GetSummaryInformation");

            // Add a input parameter that specifies the virtual systems for which to extract
            // summary information.
            //
            string[] settingsPaths = new String[virtualSystemSettings.Length];
            for (int i = 0; i < settingsPaths.Length; i++)
            {
                settingsPaths[i] = virtualSystemSettings[i].Path.Path;
            }

            // Add a input parameter that specifies which summary information is requested (e.g. name of virtual system)
            //
            inParams["SettingData"] = settingsPaths;
            inParams["RequestedInformation"] = requestedInformation;

            ManagementBaseObject outparams = virtualSystemService.InvokeMethod(
                "GetSummaryInformation", inParams, null);

            // Process each requested summary information
            //
            if ((uint)outparams["ReturnValue"] == ReturnCode.Completed)
            {
                ManagementBaseObject[] summaryInformation = (ManagementBaseObject[])
                    outparams["SummaryInformation"];

                // Iterate through the summary information array
                //
                foreach (ManagementBaseObject summary in summaryInformation)
                {
                    // Display the summary information for all the requested information
                    //
                    foreach (uint requestedInfo in requestedInformation)
                    {
                        // Process the request summary information
                        //
                        switch (requestedInfo)
                        {
                            // Codes without a case, 5 for example, add nothing to the result.
                            case 0:
                                result.AppendFormat("<Name>{0}</Name>",summary["Name"].ToString());
                                break;

                            // CDATA lets characters such as < or & in a name or notes pass through
                            // without being parsed as markup.
                            case 1:
                                // 有的虚拟机名字中含有乱码
                                result.AppendFormat("<ElementName><![CDATA[{0}]]></ElementName>", summary["ElementName"].ToString());
                                break;

                            case 2:
                                result.AppendFormat("<CreationTime>{0}</CreationTime>", summary["CreationTime"].ToString());
                                break;

                            case 3:
                                result.AppendFormat("<Notes><![CDATA[{0}]]></Notes>", summary["Notes"].ToString());
                                break;

                            case 4:
                                result.AppendFormat("<NumberofProcessors>{0}</NumberofProcessors>", summary["NumberofProcessors"].ToString());
                                break;
                        }

                    }
                }
            }

            // Cleanup
            inParams.Dispose();
            outparams.Dispose();

            return result.ToString();
        }


        /// <summary>
        /// Disposes only the service object, so it must be the last call made on an instance.
        /// </summary>
        private void Close()
        {
            virtualSystemService.Dispose();
        }

        /// <summary>
        /// Only code 4 is requested, so the result is one element such as
        /// &lt;NumberofProcessors&gt;2&lt;/NumberofProcessors&gt;, or empty. vmName must be the
        /// machine's GUID, since it goes to the GUID lookup.
        /// </summary>
        public static string GetVmStatusData(String vmName)
        {
            string result;
            GetSummaryInformationClass vmInfo = new GetSummaryInformationClass();
            ManagementObject vmsd = vmInfo.GetVirtualSystemSetting(vmName);
            ManagementObject[] vmsds = new ManagementObject[1];
            vmsds[0] = vmsd;

            uint[] statusOnly = new uint[1];
            statusOnly[0] = 4;
             result = vmInfo.GetSummaryInformation(vmsds, statusOnly);

            vmInfo.Close();
            vmsd.Dispose();

            return result;

        }

    }
}
