// Stand-in for the phone system's configuration service: its phone templates, per-device files
// and provisioning writer. Not the real library: written from this program's calls.
//   Phone templates: Data\Http\Templates\phones\*.xml under the data folder, each listing its
//     models in doc/header/models; one template per file and model, named "file_model".
//   Device files: Data\LocalPhoneDevices\<name>.xml, the busy lamp fields of one device:
//     <PhoneDevice Extension="100" MAC="..."><BLFs><BLF No="1" Type="Extension" TypeID="1" ID="17">101</BLF></BLFs></PhoneDevice>
//     (ID is the DN's id, TypeID the number of the BLF type, the text the number the field shows).
//   Provisioning files: written into the folder given; the assistant's under its TcxProvFiles.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using GenericUtilsNet;

namespace TCX.Configuration
{
    public static class Templates
    {
        /// <summary>One phone model of an installed phone template file.</summary>
        public class PhoneTemplate
        {
            internal PhoneTemplate() { }

            /// <summary>"file_model", for example "snom.ph.xml_Snom 300"; the file name alone for a file without models.</summary>
            public string TemplateFilename { get; internal set; }

            internal string FilePath;
            internal string Model;
        }

        public static class Template
        {
            /// <summary>The phone templates installed under Data\Http\Templates\phones; files that do not load are left out.</summary>
            public static PhoneTemplate[] GetPhoneTemplates(PhoneSystem ps, string appDataPath)
            {
                List<PhoneTemplate> found = new List<PhoneTemplate>();
                string dir = Path.Combine(appDataPath, "Data", "Http", "Templates", "phones");
                if (!Directory.Exists(dir))
                    return found.ToArray();

                foreach (string file in Directory.GetFiles(dir, "*.xml").OrderBy(f => f, StringComparer.Ordinal))
                {
                    XmlDocument doc = new XmlDocument { XmlResolver = null };
                    try
                    {
                        doc.Load(file);
                    }
                    catch (Exception)
                    {
                        continue;
                    }

                    string name = Path.GetFileName(file);
                    XmlNode models = doc.SelectSingleNode("doc/header/models");
                    if (models == null || models.ChildNodes.Count == 0)
                    {
                        found.Add(new PhoneTemplate { TemplateFilename = name, FilePath = file, Model = string.Empty });
                        continue;
                    }
                    foreach (XmlNode m in models.ChildNodes)
                    {
                        if (m.NodeType == XmlNodeType.Element)
                            found.Add(new PhoneTemplate { TemplateFilename = name + "_" + m.InnerText, FilePath = file, Model = m.InnerText });
                    }
                }
                return found.ToArray();
            }
        }

        public static class PhoneDevice
        {
            /// <summary>What a busy lamp field points at; the numbers are written to the device files (TypeID).</summary>
            public enum BLFType
            {
                UNKNOWN = 0,
                EXTENSION = 1,
                Extension = EXTENSION,
                PARKEXTENSION = 2,
                SPEEDDIAL = 3,
                IO_PROFILE = 4,
                QUEUE_LOGIN = 5,
                FeatureCode = 6
            }

            /// <summary>One busy lamp field of a device file.</summary>
            public class BLF
            {
                public BLF() { }

                public string BLFID { get; set; } = "";
                public string BLFValue { get; set; } = "";
                public string Number { get; set; } = "";
                public BLFType Type { get; set; }
            }

            /// <summary>The phone system's file of one extension's device, in Data\LocalPhoneDevices.</summary>
            public class LocalPhoneDevice
            {
                LocalPhoneDevice() { }

                public static string PhDevConfigPath
                {
                    get { return Path.Combine(GlobalProperties.AppDataPath, "Data", "LocalPhoneDevices"); }
                }

                public static string PhDevNode { get { return "PhoneDevice"; } }
                public static string BLFsNode { get { return "BLFs"; } }
                public static string BLFNode { get { return "BLF"; } }
                public static string BlfTypeAttr { get { return "Type"; } }
                public static string BlfTypeAttrID { get { return "TypeID"; } }
                public static string BLFNoAttr { get { return "No"; } }
                public static string BLFIDAttr { get { return "ID"; } }

                const string ExtensionAttr = "Extension";
                const string MacAttr = "MAC";

                /// <summary>The file name (no folder); the extension's PHDEVFILENAME property names it.</summary>
                public string FileName { get; private set; }

                /// <summary>The busy lamp fields, by their button number.</summary>
                public Dictionary<string, BLF> BLFS { get; private set; }

                /// <summary>
                /// The device file of the extension: the one its PHDEVFILENAME property names, or a new
                /// one named after its number. An existing file's fields are read in.
                /// </summary>
                public static LocalPhoneDevice GetPhoneDevice(Extension ext)
                {
                    DNProperty named = ext.GetPropertyByName("PHDEVFILENAME");
                    string name = named != null && !string.IsNullOrEmpty(named.Value)
                        ? Path.GetFileName(named.Value)
                        : new string(ext.Number.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray()) + ".xml";

                    LocalPhoneDevice d = new LocalPhoneDevice { FileName = name, BLFS = new Dictionary<string, BLF>() };
                    d.Load();
                    return d;
                }

                /// <summary>Writes the file for the extension's device with this MAC address.</summary>
                public void Save(Extension ext, string mac)
                {
                    XmlDocument doc = new XmlDocument();
                    XmlElement root = doc.CreateElement(PhDevNode);
                    root.SetAttribute(ExtensionAttr, ext.Number);
                    root.SetAttribute(MacAttr, mac ?? string.Empty);
                    doc.AppendChild(root);
                    XmlElement list = doc.CreateElement(BLFsNode);
                    root.AppendChild(list);

                    foreach (BLF b in BLFS.Values.OrderBy(b => ButtonOrder(b.Number)).ThenBy(b => b.Number, StringComparer.Ordinal))
                    {
                        XmlElement e = doc.CreateElement(BLFNode);
                        e.SetAttribute(BLFNoAttr, b.Number);
                        e.SetAttribute(BlfTypeAttr, b.Type.ToString());
                        e.SetAttribute(BlfTypeAttrID, ((int)b.Type).ToString());
                        e.SetAttribute(BLFIDAttr, b.BLFID);
                        e.InnerText = b.BLFValue;
                        list.AppendChild(e);
                    }

                    Directory.CreateDirectory(PhDevConfigPath);
                    doc.Save(Path.Combine(PhDevConfigPath, FileName));
                }

                /// <summary>Deletes a device file of the folder; id (-1 for any) is not needed to find it.</summary>
                public static void DeleteFile(string fileName, int id)
                {
                    string file = Path.Combine(PhDevConfigPath, Path.GetFileName(fileName));
                    if (File.Exists(file))
                        File.Delete(file);
                }

                void Load()
                {
                    string file = Path.Combine(PhDevConfigPath, FileName);
                    if (!File.Exists(file))
                        return;

                    XmlDocument doc = new XmlDocument { XmlResolver = null };
                    doc.Load(file);
                    foreach (XmlElement e in doc.SelectNodes(PhDevNode + "/" + BLFsNode + "/" + BLFNode))
                    {
                        BLF b = new BLF
                        {
                            Number = e.GetAttribute(BLFNoAttr),
                            BLFID = e.GetAttribute(BLFIDAttr),
                            BLFValue = e.InnerText
                        };
                        BLFType t;
                        int n;
                        if (Enum.TryParse(e.GetAttribute(BlfTypeAttr), out t))
                            b.Type = t;
                        else if (int.TryParse(e.GetAttribute(BlfTypeAttrID), out n))
                            b.Type = (BLFType)n;
                        else
                            b.Type = BLFType.UNKNOWN;
                        BLFS[b.Number] = b;
                    }
                }

                static int ButtonOrder(string number)
                {
                    int n;
                    return int.TryParse(number, out n) ? n : int.MaxValue;
                }
            }
        }
    }
}

namespace TCX.Configuration.Provisioning
{
    /// <summary>Writes the files a phone or the assistant reads its settings from.</summary>
    public static class ProvisioningWriter
    {
        /// <summary>
        /// Writes the provisioning file of the extension's device into folder, named by the device's
        /// ProvisioningFilename (else its MAC address, else the extension number, with ".cfg").
        /// </summary>
        public static void WriteProvisioningFile(string folder, Extension ext, PhoneDevice device, Templates.PhoneTemplate template)
        {
            string name = !string.IsNullOrEmpty(device.ProvisioningFilename) ? device.ProvisioningFilename
                        : !string.IsNullOrEmpty(device.MAC) ? device.MAC + ".cfg"
                        : ext.Number + ".cfg";

            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement("Provisioning");
            root.SetAttribute("Template", template.TemplateFilename);
            root.SetAttribute("Model", template.Model);
            doc.AppendChild(root);
            root.AppendChild(ExtensionElement(doc, ext));

            XmlElement dev = doc.CreateElement("Device");
            dev.SetAttribute("MAC", device.MAC);
            dev.SetAttribute("Interface", device.Interface);
            root.AppendChild(dev);

            Directory.CreateDirectory(folder);
            doc.Save(Path.Combine(folder, Path.GetFileName(name)));
        }

        /// <summary>
        /// Writes the assistant's provisioning file into folder\TcxProvFiles, under the file name of
        /// the extension's PROVPATH property. An extension without one gets a new name, stored in
        /// PROVPATH so the assistant can find its file.
        /// </summary>
        public static void Provision3CXAssistPhone(string folder, Extension ext)
        {
            DNProperty provPath = ext.GetPropertyByName("PROVPATH");
            string name = provPath != null ? provPath.Value.Replace("\r\n", string.Empty).Replace("\t", string.Empty).Trim() : string.Empty;
            name = name.Substring(name.LastIndexOfAny(new[] { '/', '\\' }) + 1);
            if (string.IsNullOrEmpty(name))
            {
                name = Guid.NewGuid().ToString("N") + ".xml";
                ext.SetProperty("PROVPATH", "TcxProvFiles/" + name, PropertyType.String, "The path to provision file for the current extension");
            }

            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement("Provisioning");
            doc.AppendChild(root);
            XmlElement e = ExtensionElement(doc, ext);
            DNProperty pbxIp = ext.GetPropertyByName("PBXIP");
            e.SetAttribute("PbxIP", pbxIp != null ? pbxIp.Value : string.Empty);
            root.AppendChild(e);

            string dir = Path.Combine(folder, "TcxProvFiles");
            Directory.CreateDirectory(dir);
            doc.Save(Path.Combine(dir, name));
        }

        static XmlElement ExtensionElement(XmlDocument doc, Extension ext)
        {
            XmlElement e = doc.CreateElement("Extension");
            e.SetAttribute("Number", ext.Number);
            e.SetAttribute("AuthID", ext.AuthID);
            e.SetAttribute("AuthPassword", ext.AuthPassword);
            e.SetAttribute("FirstName", ext.FirstName);
            e.SetAttribute("LastName", ext.LastName);
            e.SetAttribute("EmailAddress", ext.EmailAddress);
            return e;
        }
    }
}
