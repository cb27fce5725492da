/*
 * Exports only the configuration of one virtual machine, found by its Name property, into a
 * directory through WMI. The public method picks the namespace and export method name by OS
 * version, and serializes the export settings built by the private helper into the call. It then
 * maps the result, polling any asynchronous job through cHyperVUtility.JobCompleted. Each WMI
 * object it fetches is disposed before returning, including on the early return for an unknown
 * GUID.
 */
using System;
using System.Management;
using System.Diagnostics;
using System.IO;

namespace HyperVMgr
{
    public class CExportVirtualSystemExConfigOnly
    {
        /// <summary>
        /// Builds a new Msvm_VirtualSystemExportSettingData instance and returns it as CIM DTD 2.0
        /// text, the form the export call takes for ExportSettingData. The instance and its class
        /// can be disposed at once because only the string leaves the method.
        /// </summary>
        static private string GetConfigOnlyVirtualSystemExportSettingDataInstance(ManagementScope scope)
        {
            ManagementPath vsExportSettingDataPath = new ManagementPath("Msvm_VirtualSystemExportSettingData");
            ManagementClass vsExportSettingDataClass = new ManagementClass(scope, vsExportSettingDataPath, null);

            ManagementObject vmExportSetting = vsExportSettingDataClass.CreateInstance();

            vmExportSetting["CopySnapshotConfiguration"] = 1;
            vmExportSetting["CopyVmRuntimeInformation"] = true;
            // CopyVmStorage false is what keeps the export to configuration only. Runtime
            // information is still copied, and a subdirectory is created under the export
            // directory.
            vmExportSetting["CopyVmStorage"] = false;
            vmExportSetting["CreateVmExportSubdirectory"] = true;
            string instanceText = vmExportSetting.GetText(TextFormat.CimDtd20);
            vmExportSetting.Dispose();
            vsExportSettingDataClass.Dispose();

            return instanceText;
        }

        /// <summary>
        /// Returns 0 on success, the job's error code when the job fails, 32773 when no machine has
        /// the given GUID, and 4096 when the call itself is rejected.
        /// </summary>
        static public UInt32 ExportVirtualSystemExConfigOnly(string vmNameGuid, string exportDirectory)
        {
            UInt32 retVal = 0;

            ManagementBaseObject inParams;

            string scopeString = cHyperVUtility.GetManagementScope();

            ManagementScope scope = new ManagementScope(scopeString);

            ManagementObject virtualSystemService = 
                cHyperVUtility.GetServiceObject(scope, "Msvm_VirtualSystemManagementService");

            OperatingSystem osver = System.Environment.OSVersion;
            // Version 6.2 and later use ExportSystemDefinition, earlier versions
            // ExportVirtualSystemEx. The same test before the invoke below must agree with this
            // one, because the parameter object belongs to the method it was fetched for.
            if (osver.Version >= new Version(6, 2))
            {
                inParams = virtualSystemService.GetMethodParameters("ExportSystemDefinition");
            }
            else
            {
                inParams = virtualSystemService.GetMethodParameters("ExportVirtualSystemEx");
            }

            ManagementObject targetComputer = cHyperVUtility.GetTargetComputerByGuid(vmNameGuid, scope);

            if (targetComputer == null)
            {
                inParams.Dispose();
                virtualSystemService.Dispose();
                return ReturnCode.InvalidParameter;
            }
            inParams["ComputerSystem"] = targetComputer.Path.Path;

            // CreateDirectory also creates any missing parent directories, so a nested path works.
            if (!Directory.Exists(exportDirectory))
            {
                Directory.CreateDirectory(exportDirectory);
            }

            inParams["ExportDirectory"] = exportDirectory;

            inParams["ExportSettingData"] = GetConfigOnlyVirtualSystemExportSettingDataInstance(scope);

            ManagementBaseObject outParams;
            if (osver.Version >= new Version(6, 2))
            {
                outParams = virtualSystemService.InvokeMethod("ExportSystemDefinition", inParams, null);
            }
            else
            {
                outParams = virtualSystemService.InvokeMethod("ExportVirtualSystemEx", inParams, null);
            }

            // Started means a job that is waited on and Completed means a synchronous success. Any
            // other value is traced and reported to the caller as the Started code.
            uint returnValue = (uint)outParams["ReturnValue"];

            if (ReturnCode.Started == returnValue)
            {
                ushort uiErrorCode = 0;
                
                // JobCompleted blocks while the job is Starting or Running. On failure it writes
                // the job's ErrorCode into uiErrorCode, which becomes the return value.
                if (cHyperVUtility.JobCompleted(outParams, scope, ref uiErrorCode))
                {
                    retVal = 0;
                }
                else
                {
                    retVal = uiErrorCode;
                }
            }
            else if (ReturnCode.Completed == (uint)outParams["ReturnValue"])
            {
                retVal = 0;
            }
            else
            {
                Trace.WriteLine(string.Format("Export virtual system failed with error:{0}", (uint)outParams["ReturnValue"]));
                retVal = ReturnCode.Started;
            }

            inParams.Dispose();
            outParams.Dispose();
            targetComputer.Dispose();
            virtualSystemService.Dispose();
            return retVal;
        }
    }
}
