/*
 * Shared WMI helpers for the Hyper-V code: namespace choice by OS version, lookups of the
 * management service, machines, setting data and resource pools, and two kinds of job handling.
 * JobCompleted polls the job named in a method's output every 500 ms and returns a bool,
 * optionally passing out the job's ErrorCode. ValidateOutput polls once a second until a terminal
 * state and can throw ManagementException on failure. Names and GUIDs pass through EscapeWql
 * before they go into WQL text, and the install check reads the registry instead of WMI.
 */
using System;
using System.Management;
using System.Threading;
using System.Diagnostics;
using System.Globalization;
using Microsoft.Win32;

namespace HyperVMgr
{
    /// <summary>
    /// Only Other is named; the resource lookups compare against it to switch from matching
    /// ResourceSubType to matching OtherResourceType.
    /// </summary>
    internal enum ResourceType : ushort
    {
        Other = 1
    }

    public class cHyperVUtility
    {
        /// <summary>
        /// Job states compared as ushort against the job's JobState property. JobCompleted treats
        /// both Completed and CompletedWithWarnings as success.
        /// </summary>
        private static class JobState
        {
            public const ushort New = 2;
            public const ushort Starting = 3;
            public const ushort Running = 4;
            public const ushort Suspended = 5;
            public const ushort ShuttingDown = 6;
            public const ushort Completed = 7;
            public const ushort Terminated = 8;
            public const ushort Killed = 9;
            public const ushort Exception = 10;
            public const ushort Service = 11;
            public const ushort CompletedWithWarnings = 32768;
        }

        /// <summary>
        /// Enum form of the states for the v2 helpers. The casts below go through ushort first
        /// because JobState arrives boxed as a ushort and must be unboxed to that exact type.
        /// </summary>
        private enum JobState_v2
        {
            New = 2,
            Starting = 3,
            Running = 4,
            Suspended = 5,
            ShuttingDown = 6,
            Completed = 7,
            Terminated = 8,
            Killed = 9,
            Exception = 10,
            CompletedWithWarnings = 32768
        }

        private enum ValueRange
        {
            Default = 0,
            Minimum = 1,
            Maximum = 2,
            Increment = 3,
        }

        /// <summary>
        /// Only Default is used, as the filter value in GetResourceAllocationsettingDataDefault.
        /// </summary>
        private enum ValueRole
        {
            Default = 0,
            Minimum = 1,
            Maximum = 2,
            Increment = 3,
        }

        /// <summary>
        /// Escapes text for a WQL string literal. Backslashes are doubled first so the ones added
        /// for quotes are not doubled again: a'b becomes a\'b and a\b becomes a\\b. Null comes back
        /// as null, which string.Format renders as empty text.
        /// </summary>
        private static string EscapeWql(string value)
        {
            if (value == null)
            {
                return null;
            }
            return value.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\"", "\\\"");
        }

        /// <summary>
        /// Returns true only when the Virtualization key exists under HKEY_LOCAL_MACHINE and holds
        /// a value whose name equals Version by case-sensitive comparison; the value's data is
        /// never read.
        /// </summary>
        public static bool IsHyperVInstall()
        {
            RegistryKey RKey;
            RegistryKey subKey;
            string[] valueNames;

            RKey = Registry.LocalMachine;
            subKey = RKey.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Virtualization");

            if (subKey == null)
            {
                return false;
            }
            valueNames = subKey.GetValueNames();
            foreach (string valueName in valueNames)
            {
                if (valueName == "Version")
                {
                    subKey.Close();
                    RKey.Close();
                    return true;
                }
            }
            subKey.Close();
            RKey.Close();
            return false;
        }

        /// <summary>
        /// Connects the scope, enumerates every instance of the named class and returns the last
        /// one enumerated, or null when there are none.
        /// </summary>
        public static ManagementObject GetServiceObject(ManagementScope scope, string serviceName)
        {
            scope.Connect();

            // Get the service object
            ManagementPath path = new ManagementPath(serviceName);
            ManagementClass serviceClass = new ManagementClass(scope, path, null);

            ManagementObjectCollection services = serviceClass.GetInstances();
            ManagementObject ser = null;
            
            foreach (ManagementObject service in services)
            {
                ser = service;
            }
            
            return ser;
        }

        /// <summary>
        /// Looks an object up by ElementName in the given class. The name is escaped, but className
        /// goes into the query as given. No match throws ManagementException.
        /// </summary>
        private static ManagementObject GetVmObject(string name, string className, ManagementScope scope)
        {
            string computerNameQuery = string.Format(
                 CultureInfo.InvariantCulture,
                 "SELECT * FROM {0} WHERE ElementName=\"{1}\"",
                 className,
                 EscapeWql(name));

            SelectQuery identificationQuery = new SelectQuery(computerNameQuery);

            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, identificationQuery))
            using (ManagementObjectCollection computerNames = searcher.Get())
            {
                if (computerNames.Count == 0)
                {
                    throw new ManagementException(string.Format(CultureInfo.CurrentCulture, "No {0} could be found with name \"{1}\"", className, name));
                }

                // Utilize GetFirstObjectFromCollection since we're
                // operating in a cluster environment for which
                // multiple computer resources may have
                // the same name.
                return GetFirstObjectFromCollection(computerNames);
            }
        }

        /// <summary>
        /// Planned systems are the objects ImportSystemDefinition creates before
        /// RealizePlannedSystem turns them into machines.
        /// </summary>
        public static ManagementObject GetPlannedVirtualMachine(string name, ManagementScope scope)
        {
            return GetVmObject(name, "Msvm_PlannedComputerSystem", scope);
        }

        /// <summary>
        /// Polls the job every 500 ms while it is Starting or Running and returns true for
        /// Completed and CompletedWithWarnings; New, Suspended, Terminated, Killed, Exception and
        /// other states return false.
        /// </summary>
        public static bool JobCompleted(ManagementBaseObject outParams, ManagementScope scope)
        {
            string jobpath = (string)outParams["Job"];

            ManagementObject job = new ManagementObject(scope, new ManagementPath(jobpath), null);
            // Seeding jobState with Running makes the loop run at least once, so the job is read
            // from the server before its state is judged.
            ushort jobState = JobState.Running;

            // Loop until operation is executed
            while ((jobState == JobState.Running) || (jobState == JobState.Starting))
            {
                job.Get();
                jobState = (ushort)job["JobState"];
                Trace.WriteLine(string.Format("In progress... {0}% completed.", job["PercentComplete"]));
                // The sleep also follows the final read, so each call takes at least half a
                // second.
                Thread.Sleep(500);
            }

            // The error code is read for every state but Completed, CompletedWithWarnings
            // included, even though that state still returns true.
            if (jobState != JobState.Completed)
            {
                ushort errorCode = (ushort)job["ErrorCode"];
                Trace.WriteLine(string.Format("Error Code:{0}", errorCode));
            }

            switch (jobState)
            {
                case JobState.Completed:
                case JobState.CompletedWithWarnings:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Same polling as the overload above, but any final state other than Completed writes the
        /// job's ErrorCode into uiErrorCode. On Completed the caller's value is left as passed, so
        /// callers initialise it, as the callers here do with 0. A CompletedWithWarnings job both
        /// returns true and sets uiErrorCode.
        /// </summary>
        public static bool JobCompleted(ManagementBaseObject outParams, ManagementScope scope, ref ushort uiErrorCode)
        {
            string jobpath = (string)outParams["Job"];

            ManagementObject job = new ManagementObject(scope, new ManagementPath(jobpath), null);
            ushort jobState = JobState.Running;

            // Loop until operation is executed
            while ((jobState == JobState.Running) || (jobState == JobState.Starting))
            {
                job.Get();
                jobState = (ushort)job["JobState"];
                Trace.WriteLine(string.Format("In progress... {0}% completed.", job["PercentComplete"]));
                Thread.Sleep(500);
            }

            if (jobState != JobState.Completed)
            {
                uiErrorCode = (ushort)job["ErrorCode"];
                Trace.WriteLine(string.Format("Error Code:{0}", uiErrorCode));
            }

            switch (jobState)
            {
                case JobState.Completed:
                case JobState.CompletedWithWarnings:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Finds a machine whose Name equals the given value inside a single-quoted, escaped
        /// literal, returning the first hit or null when there is none.
        /// </summary>
        public static ManagementObject GetTargetComputerByGuid(string vmNameGuid, ManagementScope scope)
        {
            // query to retrieve the virtualized computer system object
            string query = string.Format(
                "select * from Msvm_ComputerSystem Where Name = '{0}'", EscapeWql(vmNameGuid));

            ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, new ObjectQuery(query));
            ManagementObjectCollection targetComputers = searcher.Get();

            // there should be only one
            ManagementObject targetComputer = null;

            foreach (ManagementObject comp in targetComputers)
            {
                targetComputer = comp;
                break;
            }

            return targetComputer;
        }

        /// <summary>
        /// Returns the setting data linked through Msvm_SettingsDefineState only when exactly one
        /// object is related; zero or several give null, unlike ModifyVirtualSystemV2, which keeps
        /// the last.
        /// </summary>
        public static ManagementObject GetVirtualSystemSettingData(ManagementObject vm)
        {
            ManagementObject vmSettingData = null;

            ManagementObjectCollection vmSettings = vm.GetRelated(
                    "Msvm_VirtualSystemSettingData", 
                    "Msvm_SettingsDefineState",
                    null, 
                    null, 
                    "SettingData", 
                    "ManagedElement", 
                    false, 
                    null);

            if (vmSettings.Count != 1) 
            {
                return null;
            }

            foreach(ManagementObject vmSetting in vmSettings)
            {
                vmSettingData = vmSetting;
                break;
            }

            return vmSettingData;
        }

        /// <summary>
        /// Finds the default allocation setting for a resource pool. Exactly one Msvm_ResourcePool
        /// must match, or null is returned. From that pool's Msvm_AllocationCapabilities, the
        /// PartComponent of a Msvm_SettingsDefineCapabilities link whose ValueRole is Default is
        /// bound as a new object.
        /// </summary>
        public static ManagementObject GetResourceAllocationsettingDataDefault(ManagementScope scope, ushort resourceType, string resourceSubType, string otherResourceType)
        {
            ManagementObject defaultSettingData = null;

            string query = string.Format(
                "select * from Msvm_ResourcePool where ResourceType = '{0}' and ResourceSubType ='{1}' and OtherResourceType = '{2}'",
            resourceType, EscapeWql(resourceSubType), EscapeWql(otherResourceType));

            // For Other the pool must have a null ResourceSubType, and otherResourceType goes into
            // the query unquoted and unescaped, so the caller supplies any WQL quoting. Other
            // types match ResourceSubType with a null OtherResourceType.
            if(resourceType == (ushort)ResourceType.Other){
            query = string.Format(
                "select * from Msvm_ResourcePool where ResourceType = '{0}' and ResourceSubType = null and OtherResourceType = {1}",
                resourceType, otherResourceType);
            }else{
                query = string.Format(
                "select * from Msvm_ResourcePool where ResourceType = '{0}' and ResourceSubType ='{1}' and OtherResourceType = null",
                resourceType, EscapeWql(resourceSubType));
            }

            ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, new ObjectQuery(query));
            ManagementObjectCollection resPools = searcher.Get();
            if (resPools.Count == 1)
            {

                // there should be only one

                foreach (ManagementObject pool in resPools)
                {
                    // get all the related AllocationCapabilities
                    ManagementObjectCollection capabilities = pool.GetRelated("Msvm_AllocationCapabilities");

                    // based on whether the ValueRole property is set to 0
                    // retrieve the corresponding settings from the
                    // SettingsDefineCapabilities class
                    foreach (ManagementObject capability in capabilities)
                    {
                        ManagementObjectCollection settingsDefineCapabilities =
                         capability.GetRelationships("Msvm_SettingsDefineCapabilities");

                        foreach (ManagementObject settingsDefineCapability in settingsDefineCapabilities)
                        {
                            // The break leaves only the inner loop. When several capabilities each
                            // have a Default link, the one from the last capability enumerated is
                            // returned.
                            if (Convert.ToInt16(settingsDefineCapability["ValueRole"]) == (ushort)ValueRole.Default)
                            {
                                defaultSettingData = new ManagementObject(
                                    settingsDefineCapability["PartComponent"].ToString());

                                break;
                            }
                        }
                    }
                }
            }

            return defaultSettingData;
        }

        /// <summary>
        /// Scans every allocation setting related to any of the machine's setting data. For type
        /// Other a match needs an equal OtherResourceType, for other types an equal
        /// ResourceSubType. For example, Other with "X" matches only an Other entry whose
        /// OtherResourceType is "X". The break leaves only the inner loop, so a match under a later
        /// setting data replaces an earlier one; with no match the result is null.
        /// </summary>
        public static ManagementObject GetResourceAllocationSettingData(ManagementObject vm, ushort resourceType, string resourceSubType, string otherResourceType)
        {
            ManagementObject targetResourceAllocation = null;
            ManagementObjectCollection vmSettings = vm.GetRelated("Msvm_VirtualSystemsettingData");
            foreach (ManagementObject setting in vmSettings)
            {
                ManagementObjectCollection rasds = setting.GetRelated("Msvm_ResourceAllocationsettingData");
                foreach (ManagementObject rasd in rasds)
                {
                    if (Convert.ToUInt16(rasd["ResourceType"]) == resourceType 
                        && resourceType == (ushort)ResourceType.Other
                        && rasd["OtherResourceType"].ToString() == otherResourceType)
                    {
                        targetResourceAllocation = rasd;
                        break;
                    }
                    else if (Convert.ToUInt16(rasd["ResourceType"]) == resourceType
                        && resourceType != (ushort)ResourceType.Other
                        && rasd["ResourceSubType"].ToString() == resourceSubType)
                    {
                        targetResourceAllocation = rasd;
                        break;
                    }
                }
            }
            return targetResourceAllocation;
        }

        /// <summary>
        /// Version 6.2 or later, 10.0 among them, selects the v2 namespace; earlier versions get the
        /// older one.
        /// </summary>
        public static string GetManagementScope()
        {
            OperatingSystem osver = Environment.OSVersion;

            if (osver.Version >= new Version(6, 2))
            {
                // use later version of scope
                return @"root\virtualization\v2";
            }
            else
            {
                return @"root\virtualization";
            }

        }

        #region Functions for Windows Server 2012

        /// <summary>
        /// Runs the query in the namespace GetManagementScope picks and returns the live result
        /// collection, which the caller then owns and should dispose.
        /// </summary>
        public static ManagementObjectCollection GetVmCollections(string strQueryString)
        {
            string strScopeString = GetManagementScope();
            ManagementScope managementScope = new ManagementScope(strScopeString);

            ObjectQuery vmQuery = new ObjectQuery(strQueryString);
            if (vmQuery == null)
            {
                return null;
            }

            ManagementObjectSearcher vmSearcher = new ManagementObjectSearcher(managementScope, vmQuery);
            if (vmSearcher == null)
            {
                return null;
            }

            return vmSearcher.Get();
        }

        /// <summary>
        /// Throws ArgumentException for an empty collection; otherwise returns the first object
        /// enumerated.
        /// </summary>
        public static ManagementObject GetFirstObjectFromCollection(ManagementObjectCollection collection)
        {
            if (collection.Count == 0)
            {
                throw new ArgumentException("The collection contains no objects", "collection");
            }

            foreach (ManagementObject obj in collection)
            {
                return obj;
            }

            return null;
        }

        /// <summary>
        /// The class is built without a scope and given one before GetInstances, so the instance
        /// query runs in the caller's namespace; no instance throws through
        /// GetFirstObjectFromCollection.
        /// </summary>
        public static ManagementObject GetVirtualMachineManagementService(ManagementScope scope)
        {
            using (ManagementClass serviceClass = new ManagementClass("Msvm_VirtualSystemManagementService"))
            {
                serviceClass.Scope = scope;
                return GetFirstObjectFromCollection(serviceClass.GetInstances());
            }
        }

        /// <summary>
        /// Terminal states are Completed, CompletedWithWarnings, Terminated, Exception and Killed.
        /// New, Starting, Running, Suspended, ShuttingDown and unnamed values give false, so a
        /// suspended job keeps ValidateOutput polling.
        /// </summary>
        static bool IsJobComplete(object jobStateObj)
        {
            JobState_v2 jobState = (JobState_v2)(ushort)jobStateObj;

            switch (jobState)
            {
                case JobState_v2.Completed:
                case JobState_v2.CompletedWithWarnings:
                case JobState_v2.Terminated:
                case JobState_v2.Exception:
                case JobState_v2.Killed:
                    return true;
                default:
                    // If the job state is anything else, it is in progress.
                    return false;
            }
        }

        static bool IsJobSuccessful(object jobStateObj)
        {
            JobState_v2 jobState = (JobState_v2)(ushort)jobStateObj;
            return (jobState == JobState_v2.Completed || jobState == JobState_v2.CompletedWithWarnings);
        }

        /// <summary>
        /// With throwIfFailed set, every failure throws, so this overload returns 0 whenever it
        /// returns.
        /// </summary>
        public static uint ValidateOutput(ManagementBaseObject outputParameters, ManagementScope scope)
        {
            return ValidateOutput(outputParameters, scope, true, false);
        }

        /// <summary>
        /// Returns 0 on success. On failure the result is the call's ReturnValue, so a failed job
        /// yields the Started code rather than the job's error. The exception message is the job's
        /// ErrorDescription when that is non-empty, otherwise the generic text.
        /// </summary>
        public static uint ValidateOutput(ManagementBaseObject outputParameters, ManagementScope scope, bool throwIfFailed, bool printErrors)
        {
            uint retval = 0;
            string desc = "The method call failed.";

            if ((uint)outputParameters["ReturnValue"] == ReturnCode.Started)
            {
                using (ManagementObject job = new ManagementObject((string)outputParameters["Job"]))
                {
                    // Setting Scope makes the job's state be read from the caller's namespace.
                    job.Scope = scope;

                    // After each one-second sleep, Get refreshes the job so the next JobState
                    // check sees the current state.
                    while (!IsJobComplete(job["JobState"]))
                    {
                        Thread.Sleep(TimeSpan.FromSeconds(1));
                        job.Get();
                    }
                    
                    if (!IsJobSuccessful(job["JobState"]))
                    {
                        retval = (uint)outputParameters["ReturnValue"];
                        if (!string.IsNullOrEmpty((string)job["ErrorDescription"]))
                        {
                            desc = (string)job["ErrorDescription"];
                        }

                        if (throwIfFailed)
                        {
                            throw new ManagementException(desc);
                        }
                    }
                }
            }
            else if ((uint)outputParameters["ReturnValue"] != ReturnCode.Completed)
            {
                // Any synchronous value other than Completed is a failure, returned as is or
                // thrown with the generic message.
                retval = (uint)outputParameters["ReturnValue"];

                if (throwIfFailed)
                {
                    throw new ManagementException(desc);
                }
            }
            return retval;
        }

        #endregion Functions for Windows Server 2012

    }
}
