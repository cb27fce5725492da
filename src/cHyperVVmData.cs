/*
 * Collects Hyper-V virtual machine data into XML strings and changes a machine's run state.
 * FindAllVmsAndData walks every Msvm_ComputerSystem and writes its ID, name and state. It adds the
 * summary fragment from GetAllVmsOtherProp, then lists disk paths and the snapshot folder through
 * WMI classes that differ before and from OS version 6.2. GetAllVhdFromXml reads disk paths from a
 * definition file instead of WMI. ChangeVmState issues RequestStateChange and waits for any job it
 * starts.
 */
using System;
using System.Linq;
using System.Text;
using System.Management;
using System.Security;

namespace HyperVMgr
{
    public class cHyperVVmData
    {
        public cHyperVVmData()
        {

        }

        /// <summary>
        /// get all vhd file full path from config.xml 
        /// </summary>
        public static string GetAllVhdFromXml(string strXmlPath)
        {
            StringBuilder result = new StringBuilder("<Vm>");
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            doc.Load(strXmlPath);
            System.Xml.XmlNodeList xnList = doc.SelectNodes("//pathname");
            foreach (System.Xml.XmlNode xn in xnList)
            {
                // Any pathname containing .vhd anywhere in its text passes, including .vhdx. Two
                // hits give
                // <Vm><VHD><![CDATA[C:\a.vhd]]></VHD><VHD><![CDATA[C:\b.vhdx]]></VHD></Vm>, and no
                // hit gives <Vm></Vm>.
                if (xn.InnerText.Contains(".vhd") || xn.InnerText.Contains(".vhdx"))
                {
                    result.AppendFormat(@"<VHD><![CDATA[{0}]]></VHD>", xn.InnerText);
                }
            }
            result.Append(@"</Vm>");
            return result.ToString();
        }


        /// <summary>
        /// Appends the summary fragment once per setting data whose identifier (6.2 and later) or
        /// InstanceID "Microsoft:" and the GUID (earlier) matches strNameID. No match gives an empty
        /// string.
        /// </summary>
        public static string GetAllVmsOtherProp(string strNameID)
        {
            StringBuilder result = new StringBuilder("");
            string selectQuery;
            // Backslashes are doubled before quotes are escaped, so the ID fits inside the quoted
            // WQL literal: a'b becomes a\'b and a\b becomes a\\b. Escaping quotes first would
            // double the backslash just added.
            string escapedNameID = strNameID == null ? null : strNameID.Replace("\\", "\\\\").Replace("'", "\\'");
            System.OperatingSystem osInfo = System.Environment.OSVersion;
            if (osInfo.Version >= new Version(6, 2))//win8
            {
                selectQuery = string.Format(@"SELECT * FROM Msvm_VirtualSystemSettingData where VirtualSystemIdentifier = '{0}'", escapedNameID);
            }
            else
            {
                selectQuery = string.Format(@"SELECT * FROM Msvm_VirtualSystemSettingData where InstanceID = 'Microsoft:{0}'", escapedNameID);
            }
           
              ManagementObjectCollection virtualSystems = cHyperVUtility.GetVmCollections(selectQuery);
            // The query result is only counted. Each match triggers a separate summary lookup for
            // strNameID, so two matching objects give the fragment twice.
            foreach (ManagementObject virtualSystem in virtualSystems)
            {
                result.Append(GetSummaryInformationClass.GetVmStatusData(strNameID));
            }
   
            return result.ToString();
        }

        /// <summary>
        /// Only states 2 and 3 are accepted; any other value, or an unknown GUID, returns -1.
        /// Returns 0 if the machine is already in that state, on immediate completion, and for a
        /// started job that completes; a failed job gives its error code. Otherwise it returns the
        /// WMI return code.
        /// </summary>
        public static int ChangeVmState(string strNameGuid,int iNewState)
        {
            int ret = 0;
            // Only 2 and 3 pass; 1 or 4, for example, return -1 before any WMI connection is made.
            if (iNewState > 3 || iNewState<2 )
            {
                return -1;
            }
            string managementScope = cHyperVUtility.GetManagementScope();
            ManagementScope scope = new ManagementScope(managementScope, null);
            ManagementObject vm = cHyperVUtility.GetTargetComputerByGuid(strNameGuid, scope);
            if (vm == null)
            {
                return -1;
            }
            // EnabledState arrives as UInt16 and is compared numerically, so asking for the
            // current state skips the call.
            if ((UInt16)vm["EnabledState"] == iNewState)
            {
                return 0;
            }

            ManagementBaseObject inParams = vm.GetMethodParameters("RequestStateChange");
            inParams["RequestedState"] = iNewState;

            ManagementBaseObject outParams = vm.InvokeMethod("RequestStateChange", inParams, null);
            if ((uint)outParams[@"ReturnValue"] == ReturnCode.Started)
            {
                ushort uiErrorCode = 0;
                // When JobCompleted returns false, whatever it left in uiErrorCode, 0 if
                // untouched, becomes the result.
                if (cHyperVUtility.JobCompleted(outParams, scope, ref uiErrorCode))
                {
                    System.Diagnostics.Trace.WriteLine(string.Format("VM '{0}' was renamed successfully.", vm["ElementName"]));
                    ret = 0;
                }
                else
                {
                    ret = uiErrorCode;
                }
            }
            else if ((uint)outParams[@"ReturnValue"] == ReturnCode.Completed)
            {
                ret = 0;
            }
            else
            {
                // Any other ReturnValue is passed back as int, so 32775 stays 32775.
                ret = (int)(uint)outParams[@"ReturnValue"];
            }
            return ret;
        }




        /// <summary>
        /// Returns &lt;Vm&gt;&lt;/Vm&gt; when Hyper-V is not installed or the query yields null.
        /// Otherwise each system becomes one element such as
        /// &lt;VmName&gt;&lt;ID&gt;…&lt;/ID&gt;&lt;ElementName&gt;…&lt;/ElementName&gt;&lt;EnabledState&gt;2&lt;/EnabledState&gt;&lt;NumberofProcessors&gt;2&lt;/NumberofProcessors&gt;&lt;VHDFile&gt;…&lt;/VHDFile&gt;&lt;SnapshotDataRoot&gt;…&lt;/SnapshotDataRoot&gt;&lt;/VmName&gt;.
        /// </summary>
        public static string FindAllVmsAndData()
        {
            ushort vmDiskType = 0;
            string vmResourceSubType;

            StringBuilder result = new StringBuilder("<Vm>"); 
            if (!cHyperVUtility.IsHyperVInstall())
            {
                result.Append("</Vm>");
                return result.ToString();
            }
            System.OperatingSystem osInfo = System.Environment.OSVersion;
            ManagementObjectCollection virtualSystems = cHyperVUtility.GetVmCollections("select * from Msvm_ComputerSystem");

            if (virtualSystems == null)
            {
                result.Append("</Vm>");
                return result.ToString();
            }
            foreach (ManagementObject virtualSystem in virtualSystems)
            {
                // Systems without OnTimeInMilliseconds are left out of the output entirely.
                if (virtualSystem["OnTimeInMilliseconds"] == null)
                {
                    continue;
                }
                result.Append(@"<VmName>");
                result.AppendFormat(@"<ID>{0}</ID>", virtualSystem["Name"].ToString());

                // 有的虚拟机名字中含有乱码
                result.AppendFormat(@"<ElementName><![CDATA[{0}]]></ElementName>", virtualSystem["ElementName"].ToString());

                result.AppendFormat(@"<EnabledState>{0}</EnabledState>",virtualSystem["EnabledState"].ToString());
                
                // The Name value serves as the ID in the setting-data query, which adds the
                // processor-count fragment.
                result.Append(GetAllVmsOtherProp(virtualSystem["Name"].ToString()));
                ManagementObjectCollection allData;
                if (osInfo.Version >= new Version(6, 2))//win8
                {
                    // From 6.2, disks come from the first settings object only. Its storage
                    // allocations with ResourceType 31 give their first HostResource entry, or an
                    // empty VHDFile when HostResource is not a string array.
                    allData = virtualSystem.GetRelated("Msvm_VirtualSystemSettingData", "Msvm_SettingsDefineState"
                                        , null, null, null, null, false, null);
                    ManagementObject vmsd = allData.Cast<ManagementObject>().First();
                    ManagementObjectCollection storageSettings =
                        vmsd.GetRelated("Msvm_StorageAllocationSettingData",
                        "Msvm_VirtualSystemSettingDataComponent", null,
                        null, null, null, false, null);
                    foreach (ManagementObject storageSetting in storageSettings)
                    {
                        if ((UInt16)storageSetting["ResourceType"] == 31)
                        {
                            string[] connections = storageSetting["HostResource"] as string[];
                            string vhdFile = connections == null ? "" : connections[0];
                            result.AppendFormat(@"<VHDFile><![CDATA[{0}]]></VHDFile>", vhdFile);
                        }
                    }
                    // The snapshot folder is taken from the first related settings object with a
                    // non-null SnapshotDataRoot, so at most one element is written.
                    allData = virtualSystem.GetRelated("Msvm_VirtualSystemSettingData");
                    foreach (ManagementObject vmSetting in allData)
                    {
                        if (vmSetting[@"SnapshotDataRoot"] != null)
                        {
                            result.AppendFormat(@"<SnapshotDataRoot><![CDATA[{0}]]></SnapshotDataRoot>",vmSetting[@"SnapshotDataRoot"]);
                            break;
                        }
                    }
                }
                else
                {
                    // Before 6.2, every settings object is scanned, so a disk listed by several of
                    // them appears once per listing. Only ResourceType 21 allocations with subtype
                    // Microsoft Virtual Hard Disk count, and the first Connection entry is
                    // written.
                    allData = virtualSystem.GetRelated("Msvm_VirtualSystemsettingData");
                    foreach (ManagementObject virtualSystemSetting in allData)
                    {
                        ManagementObjectCollection resourceAllocations =
                               virtualSystemSetting.GetRelated("Msvm_ResourceAllocationsettingData");
                        foreach (ManagementObject resourceAllocation in resourceAllocations)
                        {
                            vmDiskType = System.Convert.ToUInt16(resourceAllocation["ResourceType"]);

                            if (vmDiskType == 21)
                            {
                                vmResourceSubType = resourceAllocation["ResourceSubType"].ToString();

                                if (vmResourceSubType == "Microsoft Virtual Hard Disk")
                                {
                                    string[] paths = (string[])resourceAllocation.GetPropertyValue("Connection");
                                    result.AppendFormat(@"<VHDFile><![CDATA[{0}]]></VHDFile>",paths[0]);
                                }
                            }

                        }
                    }
                    // Before 6.2, the snapshot folder is read from the global settings class
                    // instead.
                    allData = virtualSystem.GetRelated("Msvm_VirtualSystemGlobalSettingData");
                    foreach (ManagementObject vmSetting in allData)
                    {
                        if (vmSetting[@"SnapshotDataRoot"] != null)
                        {
                            result.AppendFormat(@"<SnapshotDataRoot><![CDATA[{0}]]></SnapshotDataRoot>", vmSetting[@"SnapshotDataRoot"]);
                            break;
                        }
                    }
                }

                result.Append(@"</VmName>");
            }
            result.Append(@"</Vm>");
            return result.ToString();
        }

    }
}
