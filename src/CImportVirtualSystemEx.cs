/*
 * Imports, renames and deletes Hyper-V virtual machines through WMI, taking the v2 namespace on OS
 * version 6.2 or later and root\virtualization before it. On the newer path an import is two
 * calls: ImportSystemDefinition yields a planned system, and RealizePlannedSystem turns it into a
 * machine whose Name is returned. An optional rename through ModifySystemSettings follows. On the
 * older path the definition file is patched in place, then GetVirtualSystemImportSettingData and
 * ImportVirtualSystemEx run against the import directory. Deletion splits by version the same way,
 * and job waiting and result checks come from cHyperVUtility.
 */
using System;
using System.Management;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace HyperVMgr
{
    public class CImportVirtualSystemEx
    {

        #region For Windows Server 2012

        /// <summary>
        /// Renames a machine by setting ElementName on its Msvm_VirtualSystemSettingData, reached
        /// through Msvm_SettingsDefineState, and passing that instance as CIM DTD 2.0 text to
        /// ModifySystemSettings. The outcome is only written to the trace and is not returned to
        /// the caller.
        /// </summary>
        public static void ModifyVirtualSystemV2(ManagementScope scope, ManagementObject virtualSystemService, 
            ManagementObject vm, string vmNameGuid, string vmNewName)
        {
            ManagementBaseObject modifySystemSettingsInParams = virtualSystemService.GetMethodParameters("ModifySystemSettings");
            ManagementObject vmSettingData = null;

            ManagementObjectCollection systemSettings = vm.GetRelated(
                "Msvm_VirtualSystemSettingData",
                "Msvm_SettingsDefineState",
                null,
                null,
                "SettingData",
                "ManagedElement",
                false,
                null);

            // When the association yields several setting data objects, the last one enumerated is
            // kept; with none, vmSettingData stays null.
            foreach (ManagementObject systemSetting in systemSettings)
            {
                vmSettingData = systemSetting;
            }

            vmSettingData["ElementName"] = vmNewName;

            modifySystemSettingsInParams["SystemSettings"] = vmSettingData.GetText(TextFormat.CimDtd20);

            ManagementBaseObject modifySystemSettingsOutParams =
                virtualSystemService.InvokeMethod("ModifySystemSettings", modifySystemSettingsInParams, null);

            // Started means a job that JobCompleted polls, Completed means the change applied at
            // once, and any other value is a failure code that is traced.
            uint returnValue = (uint)modifySystemSettingsOutParams["ReturnValue"];

            if (ReturnCode.Started == returnValue)
            {
                if (cHyperVUtility.JobCompleted(modifySystemSettingsOutParams, scope))
                {
                    Trace.WriteLine(string.Format("VM '{0}' was renamed successfully.", vm["ElementName"]));
                }
                else
                {
                    Trace.WriteLine("Failed to Modify VM");
                }
            }
            else if (ReturnCode.Completed == returnValue)
            {
                Trace.WriteLine(string.Format("VM '{0}' was renamed successfully.", vm["ElementName"]));
            }
            else
            {
                Trace.WriteLine(string.Format("Failed to modify VM. Error {0}", modifySystemSettingsOutParams["ReturnValue"]));
            }

            modifySystemSettingsInParams.Dispose();
            modifySystemSettingsOutParams.Dispose();
        }

        /// <summary>
        /// Finds the planned system that ImportSystemDefinition created, always in the v2
        /// namespace. The two-argument ValidateOutput waits for any job and throws
        /// ManagementException on failure, so past it the call has succeeded. A synchronous result
        /// names the planned system in ImportedSystem. For a job, the planned system is the
        /// Msvm_PlannedComputerSystem that Msvm_AffectedJobElement links to the job.
        /// </summary>
        private static ManagementObject GetImportedPvm(ManagementBaseObject outputParameters)
        {
            ManagementObject pvm = null;
            ManagementScope scope = new ManagementScope(@"root\virtualization\v2");
            if (cHyperVUtility.ValidateOutput(outputParameters, scope) == 0)
            {
                if ((uint)outputParameters["ReturnValue"] == ReturnCode.Completed)
                {
                    pvm = new ManagementObject((string)outputParameters["ImportedSystem"]);
                }
                if ((uint)outputParameters["ReturnValue"] == ReturnCode.Started)
                {
                    // GetFirstObjectFromCollection throws ArgumentException if no planned system
                    // is linked to the job.
                    using (ManagementObject job = new ManagementObject((string)outputParameters["Job"]))
                    {
                        using (ManagementObjectCollection relatedPvms =
                            job.GetRelated("Msvm_PlannedComputerSystem", "Msvm_AffectedJobElement", null, null, null, null, false, null))
                        {
                            pvm = cHyperVUtility.GetFirstObjectFromCollection(relatedPvms);
                        }
                    }
                }
            }
            return pvm;
        }

        /// <summary>
        /// Imports on version 6.2 or later and returns the new machine's Name. The planned system
        /// found by GetImportedPvm is handed to RealizePlannedSystem. The realized
        /// Msvm_ComputerSystem is then read back from that job's affected elements and renamed when
        /// a new name is given.
        /// </summary>
        private static string ImportVmWin2012R2(string vmDefinitionPath, string importDirectory, bool newId, string strNewVmName)
        {
            // The scope for accessing the Msvm WMI interface
            ManagementScope scope = new ManagementScope(@"root\virtualization\v2");

            string returnVmNameGuid = "";
            using (ManagementObject virtualSystemService = cHyperVUtility.GetVirtualMachineManagementService(scope))
            {
                using (ManagementBaseObject importSystemDefinitionParameters =
                    virtualSystemService.GetMethodParameters("ImportSystemDefinition"))
                {
                    importSystemDefinitionParameters["SystemDefinitionFile"] = vmDefinitionPath;
                    // Snapshots go to a fixed subfolder: D:\vms becomes D:\vms\Snapshots, while a
                    // trailing backslash, as in D:\vms\, gives a doubled separator.
                    importSystemDefinitionParameters["SnapshotFolder"] = importDirectory + @"\Snapshots";
                    importSystemDefinitionParameters["GenerateNewSystemIdentifier"] = newId;
                    using (ManagementBaseObject importSystemDefinitionOutputParameters = 
                        virtualSystemService.InvokeMethod("ImportSystemDefinition", importSystemDefinitionParameters, null))
                    {
                        ManagementObject pvm = GetImportedPvm(importSystemDefinitionOutputParameters);
                        using (ManagementBaseObject realizePlannedSystemParameters = 
                            virtualSystemService.GetMethodParameters("RealizePlannedSystem"))
                        {
                            // RealizePlannedSystem takes the planned system's ManagementPath
                            // object, not its path string.
                            realizePlannedSystemParameters["PlannedSystem"] = pvm.Path;
                            using (ManagementBaseObject realizePlannedSystemOutputParameters = 
                                virtualSystemService.InvokeMethod("RealizePlannedSystem", realizePlannedSystemParameters, null))
                            {
                                // This overload passes throwIfFailed as true, so a failed or
                                // rejected realize call raises ManagementException here rather
                                // than giving a nonzero result.
                                if (cHyperVUtility.ValidateOutput(realizePlannedSystemOutputParameters, scope, true, true) == 0)
                                {
                                    using (ManagementObject realizedSystemJob =
                                        new ManagementObject((string)realizePlannedSystemOutputParameters["Job"]))
                                    {
                                        using (ManagementObjectCollection realizedSystems =
                                            realizedSystemJob.GetRelated(
                                                "Msvm_ComputerSystem",
                                                "Msvm_AffectedJobElement",
                                                null,
                                                null,
                                                null,
                                                null,
                                                false,
                                                null))
                                        {
                                            pvm = cHyperVUtility.GetFirstObjectFromCollection(realizedSystems);
                                            // Name is the property GetTargetComputerByGuid and the
                                            // destroy methods match on, so the returned value can
                                            // be passed straight to them.
                                            returnVmNameGuid = pvm["name"].ToString();
                                            if (!string.IsNullOrEmpty(strNewVmName))
                                            {
                                                ModifyVirtualSystemV2(scope, virtualSystemService, pvm, returnVmNameGuid, strNewVmName);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        return (returnVmNameGuid);
                    }
                }
            }
        }

        /// <summary>
        /// Rewrites the definition file in place before an import on versions below 6.2. The
        /// replace matches only that exact property text, so other spacing, casing or attribute
        /// order leaves the content unchanged. The file is written back as UTF-16
        /// (Encoding.Unicode) whatever encoding it had, and the method returns 0 in every case.
        /// </summary>
        private static ushort ModifiedWin2008R2ExpFile(string vmDefinitionPath)
        {
            /* Hyper-v 2008R2版本的问题：
             * 仅仅导出配置的时候将CopyVmStorage字段设为false，此处将其强行修改为true。*/
            string text = System.IO.File.ReadAllText(vmDefinitionPath);
            string newText = text.Replace(
                "<PROPERTY NAME=\"CopyVmStorage\" TYPE=\"boolean\"><VALUE>FALSE</VALUE></PROPERTY>",
                "<PROPERTY NAME=\"CopyVmStorage\" TYPE=\"boolean\"><VALUE>TRUE</VALUE></PROPERTY>");
            System.IO.File.WriteAllText(vmDefinitionPath, newText, Encoding.Unicode);
            return 0;
        }
        #endregion

        /// <summary>
        /// Entry point for imports, returning the new machine's name or an empty string. On 6.2 or
        /// later the definition file drives the import. Before that, vmDefinitionPath is used only
        /// for the in-place patch, and the older import reads everything from importDirectory.
        /// </summary>
        public static string ImportVirtualSystemEx_Vs(string vmDefinitionPath, string importDirectory, bool generateNewID, string strNewVmName)
        {
            OperatingSystem osver = System.Environment.OSVersion;
            if (osver.Version >= new Version(6, 2))
            {
                return ImportVmWin2012R2(vmDefinitionPath, importDirectory, generateNewID, strNewVmName);
            }
            else
            {
                ModifiedWin2008R2ExpFile(vmDefinitionPath);
                return ImportVirtualSystemEx(importDirectory, generateNewID, strNewVmName);
            }
        }

        /// <summary>
        /// Asks the service for the import setting data of importDirectory, waiting through
        /// JobCompleted when a job is started. On a failed call or job only a console message is
        /// written. The service and call objects are disposed before the caller's values are
        /// applied.
        /// </summary>
        static private ManagementBaseObject GetVirtualSystemImportSettingData(ManagementScope scope, string importDirectory, 
            string rootDirectoryToCopy,
            bool GenerateNewId, string strNewVMName)
        {
            ManagementObject virtualSystemService =
                cHyperVUtility.GetServiceObject(scope, "Msvm_VirtualSystemManagementService");

            ManagementBaseObject vsImportSettingData = null;

            ManagementBaseObject inParams =
                virtualSystemService.GetMethodParameters("GetVirtualSystemImportSettingData");
            inParams["ImportDirectory"] = importDirectory;
            ManagementBaseObject outParams =
                virtualSystemService.InvokeMethod("GetVirtualSystemImportSettingData", inParams, null);

            if ((uint)outParams["ReturnValue"] == ReturnCode.Started)
            {
                if (cHyperVUtility.JobCompleted(outParams, scope))
                {
                    vsImportSettingData = (ManagementBaseObject)outParams["ImportSettingData"];
                }
                else
                {
                    Console.WriteLine("Failed to get the Import Setting Data");
                }
            }
            else if ((uint)outParams["ReturnValue"] == ReturnCode.Completed)
            {
                vsImportSettingData = (ManagementBaseObject)outParams["ImportSettingData"];
            }
            else
            {
                Console.WriteLine("Failed to get the Import Setting Data for the Import Directory :{0}",
                    (uint)outParams["ReturnValue"]);
            }
            inParams.Dispose();
            outParams.Dispose();
            virtualSystemService.Dispose();

            // These three values overwrite whatever the service filled in, so the caller's new-ID
            // choice, the copy setting and the new name always apply.
            vsImportSettingData["GenerateNewId"] = GenerateNewId;
            vsImportSettingData["CreateCopy"] = false;
            vsImportSettingData["Name"] = strNewVMName;

            return vsImportSettingData;
        }

        /// <summary>
        /// 将虚拟机从相应路径导入到Hyper-V中。
        /// </summary>
        /// <param name="importDirectory">虚拟机包所在目录。</param>
        /// <param name="strNewVMName">字符串格式VM名称。</param>
        /// <returns>返回生成VM GUID名。</returns>
        private static string ImportVirtualSystemEx(string importDirectory, bool GenerateNewId, string strNewVMName)
        {
            UInt16 uiErrorCode = 0;
            string vmNameGuid = "";
            // The older namespace is fixed here rather than taken from GetManagementScope; this
            // method is reached only from the branch for versions below 6.2.
            string scopeString = "root\\virtualization";
            //
            //  Connect to namespace and bind to the object
            //
            ManagementScope scope =
                new ManagementScope(scopeString, null);

            ManagementObject virtualSystemService =
                cHyperVUtility.GetServiceObject(scope, "Msvm_VirtualSystemManagementService");

            ManagementBaseObject vsImportSettingData =
                GetVirtualSystemImportSettingData(scope, importDirectory, importDirectory, GenerateNewId, strNewVMName);

            ManagementBaseObject inParams =
                virtualSystemService.GetMethodParameters("ImportVirtualSystemEx");
            inParams["ImportDirectory"] = importDirectory;
            // The setting data travels as CIM DTD 2.0 text, the same embedded form the export
            // uses.
            inParams["ImportSettingData"] = vsImportSettingData.GetText(TextFormat.CimDtd20);

            ManagementBaseObject outParams =
                virtualSystemService.InvokeMethod("ImportVirtualSystemEx", inParams, null);

            if ((uint)outParams["ReturnValue"] == ReturnCode.Started)
            {
                // A failed job leaves vmNameGuid empty, so callers see the same result as for a
                // rejected call.
                if (cHyperVUtility.JobCompleted(outParams, scope, ref uiErrorCode))
                {
                    // The identifier is the setting data's InstanceID cut after its first colon:
                    // "prefix:1234" gives "1234". Without a colon IndexOf returns -1, and
                    // Substring(0) keeps the whole value.
                    vmNameGuid = vsImportSettingData["InstanceID"].ToString();
                    vmNameGuid = vmNameGuid.Substring(vmNameGuid.IndexOf(':') + 1);
                }
            }
            else if ((uint)outParams["ReturnValue"] == ReturnCode.Completed)
            {
                vmNameGuid = vsImportSettingData["InstanceID"].ToString();
                vmNameGuid = vmNameGuid.Substring(vmNameGuid.IndexOf(':') + 1);
            }
            else
            {
                vmNameGuid = "";
            }
            inParams.Dispose();
            outParams.Dispose();
            virtualSystemService.Dispose();

            return vmNameGuid;
        }

        #region "Destroy a Virtual System"

        /// <summary>
        /// SCVMM调用DestroyVirtualSystem方法不成功时，改为调用DestroySystem方法。
        /// </summary>
        /// <param name="strNameGUID">虚拟机的ID。</param>
        /// <returns>返回调用状态。</returns>
        internal static uint DestroySystemV2(string strNameGUID)
        {
            // Use the following code if you want to use later version methods
            ManagementScope scope =
                new ManagementScope(@"root\virtualization\v2");

            using (ManagementObject targetComputer =
                cHyperVUtility.GetTargetComputerByGuid(strNameGUID, scope))
            {
                // An unknown Name returns InvalidParameter before the service is fetched or
                // called.
                if (targetComputer == null)
                {
                    return ReturnCode.InvalidParameter;
                }
                using (ManagementObject virtualSystemManagementService =
                    cHyperVUtility.GetVirtualMachineManagementService(scope))
                {
                    using (ManagementBaseObject inParams =
                        virtualSystemManagementService.GetMethodParameters("DestroySystem"))
                    {
                        inParams["AffectedSystem"] = targetComputer.Path;

                        using (ManagementBaseObject outParams =
                            virtualSystemManagementService.InvokeMethod("DestroySystem", inParams, null))
                        {
                            // This ValidateOutput overload throws ManagementException on a failed
                            // delete, so the Completed return below is reached only after success.
                            cHyperVUtility.ValidateOutput(outParams, scope);
                        }
                    }
                }
            }
            return ReturnCode.Completed;
        }

        /// <summary>
        /// 删除虚拟机。
        /// </summary>
        /// <param name="strNameGUID">虚拟机的ID。</param>
        /// <returns>返回调用状态。</returns>
        public static uint DestroyVirtualSystem(string strNameGUID)
        {
            OperatingSystem osver = System.Environment.OSVersion;
            // On 6.2 or later deletion goes through DestroySystemV2, whose failures surface as
            // exceptions rather than return codes.
            if (osver.Version >= new Version(6, 2))
            {
                return DestroySystemV2(strNameGUID);
            }

            string scopeString = "root\\virtualization";

            ManagementScope scope = new ManagementScope(scopeString, null);

            ManagementObject virtualSystemService =
                cHyperVUtility.GetServiceObject(scope, "Msvm_VirtualSystemManagementService");

            ManagementBaseObject inParams =
                virtualSystemService.GetMethodParameters("DestroyVirtualSystem");

            ManagementObject targetComputer =
                cHyperVUtility.GetTargetComputerByGuid(strNameGUID, scope);

            // The service and its parameters were fetched before the lookup, so this early return
            // must dispose both itself.
            if (targetComputer == null)
            {
                inParams.Dispose();
                virtualSystemService.Dispose();
                return ReturnCode.InvalidParameter;
            }
            inParams["ComputerSystem"] = targetComputer.Path.Path;

            ManagementBaseObject outParams =
                virtualSystemService.InvokeMethod("DestroyVirtualSystem", inParams, null);

            uint retVal = 0;
            if ((uint)outParams["ReturnValue"] == ReturnCode.Started)
            {
                // A failed job gives its error code, and any other return value is returned as it is.
                ushort uiErrorCode = 0;
                if (!cHyperVUtility.JobCompleted(outParams, scope, ref uiErrorCode))
                {
                    retVal = uiErrorCode;
                }
            }
            else if ((uint)outParams["ReturnValue"] == ReturnCode.Completed)
            {
                Console.WriteLine("VM '{0}' were deleted successfully.", targetComputer["ElementName"]);
            }
            else
            {
                retVal = (uint)outParams["ReturnValue"];
            }

            inParams.Dispose();
            outParams.Dispose();
            targetComputer.Dispose();
            virtualSystemService.Dispose();
            return retVal;
        }

        #endregion
    }
}
