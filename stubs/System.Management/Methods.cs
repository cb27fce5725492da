// Stand-in for the Hyper-V methods behind WMI: the in-memory host's virtual machines, their
// definition files (.xml and .exp forms) and jobs, as ../shared/STANDIN.md designs them.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace System.Management
{
    internal static partial class Host
    {
        class Definition
        {
            public string Name, Id;
            public ushort Processors = 1;
            public List<string> Disks = new List<string>();
            public bool CopyVmStorage = true;
        }

        internal static ManagementBaseObject Invoke(Instance target, string method, ManagementBaseObject inParams)
        {
            lock (Sync)
            {
                switch (method)
                {
                    case "RequestStateChange":
                        int state = Convert.ToInt32(inParams["RequestedState"]);
                        // Only states 2 and 3 are accepted here, and any other request gives
                        // 32773. Hyper-V also handles other requested states, such as pausing or
                        // saving a machine.
                        if (state != 2 && state != 3)
                        {
                            return Out(32773);
                        }
                        return Job(() => { target["EnabledState"] = (ushort)state; return target; });
                    case "GetSummaryInformation":
                        // RequestedInformation is ignored here, and every summary carries the same
                        // five fields with Notes empty. Hyper-V returns the fields that were asked
                        // for.
                        return Out(0, "SummaryInformation", ((string[])inParams["SettingData"]).Select(Find).Select(Summary).ToArray());
                    case "ImportSystemDefinition":
                        return Job(() =>
                        {
                            Definition definition = Read((string)inParams["SystemDefinitionFile"]);
                            bool newId = Convert.ToBoolean(inParams["GenerateNewSystemIdentifier"]);
                            return AddMachine("Msvm_PlannedComputerSystem", definition, newId ? null : definition.Id, definition.Name, (string)inParams["SnapshotFolder"]);
                        });
                    case "RealizePlannedSystem":
                        return Job(() => Realize(Convert.ToString(inParams["PlannedSystem"])));
                    case "GetVirtualSystemImportSettingData":
                        string file = DefinitionIn((string)inParams["ImportDirectory"]);
                        if (file == null)
                        {
                            return Out(32773);
                        }
                        Definition found = Read(file);
                        // Only four properties are filled here. Hyper-V's import setting data also
                        // lists the source and current resource paths of the machine's files.
                        return Out(0, "ImportSettingData", new ManagementBaseObject("Msvm_VirtualSystemImportSettingData", new Dictionary<string, object>
                            { { "InstanceID", "Microsoft:" + found.Id }, { "Name", found.Name }, { "GenerateNewId", false }, { "CreateCopy", false } }));
                    case "ImportVirtualSystemEx":
                        return Job(() => ImportDirectory((string)inParams["ImportDirectory"], Embedded(inParams["ImportSettingData"])));
                    case "ModifySystemSettings":
                    case "ModifyVirtualSystem":
                        return Job(() => Rename(Embedded(inParams["SystemSettings"] ?? inParams["SystemSettingData"])));
                    case "DestroySystem":
                    case "DestroyVirtualSystem":
                        return Job(() => Remove(Find(Convert.ToString(inParams["AffectedSystem"] ?? inParams["ComputerSystem"]))));
                    case "ExportSystemDefinition":
                    case "ExportVirtualSystemEx":
                        return Job(() => Export(Find(Convert.ToString(inParams["ComputerSystem"])), (string)inParams["ExportDirectory"],
                            Embedded(inParams["ExportSettingData"]), method == "ExportSystemDefinition"));
                    default:
                        throw new ManagementException("Method not found: " + method);
                }
            }
        }

        static ManagementBaseObject Out(uint returnValue, params object[] nameValues)
        {
            Dictionary<string, object> values = new Dictionary<string, object> { { "ReturnValue", returnValue } };
            for (int i = 0; i < nameValues.Length; i += 2)
            {
                values[(string)nameValues[i]] = nameValues[i + 1];
            }
            return new ManagementBaseObject("__PARAMETERS", values);
        }

        /// <summary>Runs the work as a job that has ended by the time the caller sees it.</summary>
        static ManagementBaseObject Job(Func<Instance> work)
        {
            Instance job = Add("Msvm_ConcreteJob", "JobState", (ushort)7, "ErrorCode", (ushort)0, "PercentComplete", (ushort)100);
            try
            {
                Instance affected = work();
                if (affected != null)
                {
                    Link("Msvm_AffectedJobElement", "AffectingElement", job, "AffectedElement", affected);
                }
            }
            catch (Exception e)
            {
                job["JobState"] = (ushort)10;
                job["ErrorCode"] = (ushort)32768;
                job["ErrorDescription"] = e.Message;
            }
            return Out(4096, "Job", job.Path);
        }

        static ManagementBaseObject Embedded(object text)
        {
            return FromText(XElement.Parse((string)text));
        }

        static Instance Require(Instance instance, string what)
        {
            if (instance == null)
            {
                throw new InvalidOperationException("No such " + what + ".");
            }
            return instance;
        }

        static Instance SystemOf(Instance settings)
        {
            return Related(settings.Path, null, "Msvm_SettingsDefineState")[0];
        }

        static Definition Read(string file)
        {
            XElement root = XElement.Load(file);
            Definition definition = new Definition();
            if (root.Name == "configuration")
            {
                definition.Name = (string)root.Element("name");
                definition.Id = (string)root.Element("id");
                definition.Processors = (ushort)((int?)root.Element("processors") ?? 1);
                definition.Disks = root.Descendants("pathname").Select(pathname => pathname.Value).ToList();
                return definition;
            }
            foreach (ManagementBaseObject instance in root.Descendants("INSTANCE").Select(FromText))
            {
                if (instance.ClassName == "Msvm_VirtualSystemExportSettingData")
                {
                    definition.CopyVmStorage = !false.Equals(instance["CopyVmStorage"]);
                }
                else if (instance.ClassName == "Msvm_VirtualSystemSettingData")
                {
                    definition.Name = (string)instance["ElementName"];
                    definition.Id = (string)instance["VirtualSystemIdentifier"];
                    definition.Processors = Convert.ToUInt16(instance["NumberOfProcessors"] ?? 1);
                }
                else if (instance["Connection"] is string[])
                {
                    definition.Disks.Add(((string[])instance["Connection"])[0]);
                }
            }
            return definition;
        }

        static Instance AddMachine(string systemClass, Definition definition, string guid, string name, string snapshotRoot)
        {
            guid = guid ?? Guid.NewGuid().ToString().ToUpperInvariant();
            if (Instances(null).Any(i => (Is(i, "Msvm_ComputerSystem") || Is(i, "Msvm_PlannedComputerSystem")) && guid.Equals((string)i["Name"], StringComparison.OrdinalIgnoreCase)))
            {
                throw new InvalidOperationException("A virtual machine with the identifier " + guid + " already exists.");
            }
            Instance system = Add(systemClass, "Name", guid, "ElementName", name, "EnabledState", (ushort)3, "OnTimeInMilliseconds", (ulong)0);
            Instance settings = Add("Msvm_VirtualSystemSettingData", "InstanceID", "Microsoft:" + guid, "ElementName", name,
                "VirtualSystemIdentifier", guid, "SnapshotDataRoot", snapshotRoot, "NumberOfProcessors", definition.Processors,
                "CreationTime", DateTime.UtcNow.ToString("yyyyMMddHHmmss.ffffff'+000'", CultureInfo.InvariantCulture));
            Link("Msvm_SettingsDefineState", "ManagedElement", system, "SettingData", settings);
            Link("Msvm_ElementSettingData", "ManagedElement", system, "SettingData", Add("Msvm_VirtualSystemGlobalSettingData", "SnapshotDataRoot", snapshotRoot));
            foreach (string disk in definition.Disks)
            {
                Link("Msvm_VirtualSystemSettingDataComponent", "GroupComponent", settings, "PartComponent", Add("Msvm_StorageAllocationSettingData",
                    "ResourceType", (ushort)31, "ResourceSubType", VhdSubType, "HostResource", new[] { disk }));
                Link("Msvm_VirtualSystemSettingDataComponent", "GroupComponent", settings, "PartComponent", Add("Msvm_ResourceAllocationSettingData",
                    "ResourceType", (ushort)21, "ResourceSubType", "Microsoft Virtual Hard Disk", "Connection", new[] { disk }));
            }
            Link("Msvm_VirtualSystemSettingDataComponent", "GroupComponent", settings, "PartComponent", Add("Msvm_ResourceAllocationSettingData",
                "ResourceType", (ushort)1, "OtherResourceType", DisketteController));
            return system;
        }

        static Instance Realize(string plannedPath)
        {
            Instance system = Require(Instances("Msvm_PlannedComputerSystem").FirstOrDefault(i => i.Path == plannedPath), "planned system");
            system.ClassName = "Msvm_ComputerSystem";
            system.Path = plannedPath.Replace("Msvm_PlannedComputerSystem", "Msvm_ComputerSystem");
            foreach (Instance association in Relationships(plannedPath, null))
            {
                foreach (string end in association.Ends.Where(end => (string)association[end] == plannedPath))
                {
                    association[end] = system.Path;
                }
            }
            return system;
        }

        static string DefinitionIn(string importDirectory)
        {
            string folder = Path.Combine(importDirectory, "Virtual Machines");
            return Directory.Exists(folder) ? Directory.GetFiles(folder).FirstOrDefault(file =>
                file.EndsWith(".exp", StringComparison.OrdinalIgnoreCase) || file.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)) : null;
        }

        static Instance ImportDirectory(string importDirectory, ManagementBaseObject settings)
        {
            string file = DefinitionIn(importDirectory);
            if (file == null)
            {
                throw new InvalidOperationException("No virtual machine definition in " + importDirectory + ".");
            }
            Definition definition = Read(file);
            if (!definition.CopyVmStorage)
            {
                throw new InvalidOperationException("The export was made without its storage (CopyVmStorage FALSE) and cannot be imported.");
            }
            string name = settings["Name"] as string;
            return AddMachine("Msvm_ComputerSystem", definition, true.Equals(settings["GenerateNewId"]) ? null : definition.Id,
                string.IsNullOrEmpty(name) ? definition.Name : name, importDirectory + @"\Snapshots");
        }

        static Instance Rename(ManagementBaseObject settings)
        {
            // The machine is found by InstanceID alone, and only ElementName is taken from the
            // settings. Hyper-V applies every changed writable property of the settings it is
            // given.
            Instance stored = Require(Instances("Msvm_VirtualSystemSettingData").FirstOrDefault(i =>
                string.Equals((string)i["InstanceID"], (string)settings["InstanceID"], StringComparison.OrdinalIgnoreCase)), "virtual system settings");
            Instance system = SystemOf(stored);
            stored["ElementName"] = system["ElementName"] = settings["ElementName"];
            return system;
        }

        static Instance Remove(Instance system)
        {
            List<Instance> owned = new List<Instance> { Require(system, "virtual machine") };
            for (int i = 0; i < owned.Count; i++)
            {
                owned.AddRange(Related(owned[i].Path, null, null).Where(r => !Is(r, "Msvm_ConcreteJob") && !owned.Contains(r)));
            }
            HashSet<string> paths = new HashSet<string>(owned.Select(o => o.Path));
            All.RemoveAll(i => paths.Contains(i.Path) || i.Ends.Any(end => paths.Contains((string)i[end])));
            return null;
        }

        static Instance Export(Instance system, string exportDirectory, ManagementBaseObject settings, bool xmlForm)
        {
            // Only a definition file is written here. Hyper-V's export also copies the machine's
            // virtual hard disk files when the export settings ask for storage.
            Require(system, "virtual machine");
            string folder = true.Equals(settings["CreateVmExportSubdirectory"]) ? Path.Combine(exportDirectory, (string)system["ElementName"]) : exportDirectory;
            folder = Path.Combine(folder, "Virtual Machines");
            Directory.CreateDirectory(folder);
            Instance vssd = Related(system.Path, "Msvm_VirtualSystemSettingData", "Msvm_SettingsDefineState")[0];
            List<Instance> disks = Related(vssd.Path, "Msvm_ResourceAllocationSettingData", null).Where(r => r["Connection"] != null).ToList();
            XElement definition = xmlForm
                ? new XElement("configuration", new XElement("name", system["ElementName"]), new XElement("id", system["Name"]),
                    new XElement("processors", vssd["NumberOfProcessors"]), disks.Select(d => new XElement("pathname", ((string[])d["Connection"])[0])))
                : new XElement("DECLARATIONS", new XElement("DECLGROUP",
                    new XElement("VALUE.OBJECT", ToText(settings.ClassName, settings.Properties)),
                    new[] { vssd }.Concat(disks).Select(i => new XElement("VALUE.OBJECT", ToText(i.ClassName, i.Properties)))));
            File.WriteAllText(Path.Combine(folder, system["Name"] + (xmlForm ? ".xml" : ".exp")), definition.ToString(SaveOptions.DisableFormatting));
            return system;
        }

        static ManagementBaseObject Summary(Instance settings)
        {
            return new ManagementBaseObject("Msvm_SummaryInformation", new Dictionary<string, object>
            {
                { "Name", SystemOf(settings)["Name"] }, { "ElementName", settings["ElementName"] }, { "CreationTime", settings["CreationTime"] },
                { "Notes", "" }, { "NumberOfProcessors", settings["NumberOfProcessors"] }
            });
        }
    }
}
