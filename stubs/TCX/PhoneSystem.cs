// Stand-in for the phone system's configuration service (the TCX.Configuration object model).
// Not the real library: written from this program's calls. It holds real state: the whole
// configuration lives in one store file, Data\PhoneSystem.store under the data folder, read when
// PhoneSystem.Root is first read and written on every Save and Delete.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization.Formatters.Binary;
using GenericUtilsNet;

namespace TCX.Configuration
{
    /// <summary>
    /// Base of every configuration object. Its bookkeeping is internal, so the backup, which copies
    /// public properties by reflection, never sees it.
    /// </summary>
    [Serializable]
    public abstract class ConfigObject
    {
        internal int id;                // 0 until the first Save (and again after Delete)
        internal ConfigObject owner;    // the object it was created on; null for the phone system
        internal PhoneSystem system;    // the store it belongs to
        internal object[] saved;        // public settable property values at the last Save
        [NonSerialized] internal int mark;

        internal ConfigObject()
        {
        }

        /// <summary>The store id; 0 for an object never saved.</summary>
        public override int GetHashCode()
        {
            return id;
        }

        /// <summary>
        /// True for objects the store lists (the ones with Save); false for objects held in another
        /// object's properties, which are stored with it.
        /// </summary>
        internal virtual bool Listed
        {
            get { return true; }
        }

        /// <summary>Whether deleting the objects in gone removes this one too.</summary>
        internal virtual bool DependsOn(ICollection<ConfigObject> gone)
        {
            return owner != null && gone.Contains(owner);
        }

        /// <summary>Checks the object can be stored; throws if not.</summary>
        internal virtual void Validate()
        {
        }

        /// <summary>Makes child an object created on this one.</summary>
        internal T Own<T>(T child) where T : ConfigObject
        {
            child.owner = this;
            child.system = system;
            return child;
        }

        /// <summary>The stored objects of type T created on this one.</summary>
        internal T[] Items<T>() where T : ConfigObject
        {
            return system.Items<T>(this);
        }

        internal void StoreSelf()
        {
            system.Store(this);
        }

        internal void DeleteSelf()
        {
            system.Delete(this);
        }

        internal void RefreshSelf()
        {
            system.Refresh(this);
        }
    }

    /// <summary>The running phone system: the root of the configuration and its store.</summary>
    [Serializable]
    public class PhoneSystem
    {
        /// <summary>The version a newly installed system reports (dotted major.minor.build.revision).</summary>
        internal const string InstalledVersion = "9.0.15890.600";

        /// <summary>The folder of the system prompt set a new installation ships with.</summary>
        internal const string SystemPromptFolder = "8210986B-9412-497f-AD77-3A554F4A9BDB";

        static readonly object sync = new object();
        static PhoneSystem root;

        readonly List<ConfigObject> objects = new List<ConfigObject>();
        int lastId;
        [NonSerialized] string path;
        [NonSerialized] string stamp;
        [NonSerialized] bool connected;
        [NonSerialized] int generation;

        PhoneSystem()
        {
        }

        #region Connection settings (kept, not used: the store is a local file)

        public static string ApplicationName { get; set; }

        public static int CfgServerPort { get; set; }

        public static string CfgServerUser { get; set; }

        public static string CfgServerPassword { get; set; }

        #endregion

        /// <summary>
        /// The running system. The store file is read on first use, and read again if the file
        /// was changed or removed by someone else since this process last read or wrote it.
        /// </summary>
        public static PhoneSystem Root
        {
            get
            {
                lock (sync)
                {
                    string file = StorePath;
                    if (root == null || root.path != file || root.stamp != Stamp(file))
                        root = Open(file);
                    return root;
                }
            }
        }

        /// <summary>True when the store could be read.</summary>
        public bool Connected
        {
            get { return connected; }
        }

        internal static string StorePath
        {
            get { return Path.Combine(GlobalProperties.AppDataPath, "Data", "PhoneSystem.store"); }
        }

        #region Objects of the phone system

        public BlackListEntry CreateBlackListEntry() { return Adopt(new BlackListEntry()); }

        public Codec CreateCodec() { return Adopt(new Codec()); }

        public Gateway CreateGateway() { return Adopt(new Gateway()); }

        public Parameter CreateParameter() { return Adopt(new Parameter()); }

        public PhoneModel CreatePhoneModel() { return Adopt(new PhoneModel()); }

        public PromptSet CreatePromptSet() { return Adopt(new PromptSet()); }

        public Tenant CreateTenant() { return Adopt(new Tenant()); }

        public VoipProvider CreateVoipProvider()
        {
            VoipProvider v = Adopt(new VoipProvider());
            v.Type = GatewayType.VoipProvider;
            return v;
        }

        public BlackListEntry[] GetBlackListEntries() { return Items<BlackListEntry>(null); }

        public Codec[] GetCodecs() { return Items<Codec>(null); }

        public Gateway[] GetGateways() { return Items<Gateway>(null); }

        public VoipProvider[] GetVoipProviders() { return Items<VoipProvider>(null); }

        public GatewayParameter[] GetGatewayParameters() { return Items<GatewayParameter>(null); }

        public GatewayParameterValue[] GetGatewayParameterValues() { return Items<GatewayParameterValue>(null); }

        public Parameter[] GetParameters() { return Items<Parameter>(null); }

        public PhoneModel[] GetPhoneModels() { return Items<PhoneModel>(null); }

        public PromptSet[] GetPromptSets() { return Items<PromptSet>(null); }

        public Tenant[] GetTenants() { return Items<Tenant>(null); }

        /// <summary>The groups of every tenant.</summary>
        public Group[] GetExtensionGroups()
        {
            lock (sync)
                return objects.OfType<Group>().ToArray();
        }

        public GatewayParameter GetGatewayParameterByName(string name)
        {
            return GetGatewayParameters().FirstOrDefault(p => p.Name == name);
        }

        public GatewayParameterValue GetGatewayParameterValueByName(string name)
        {
            return GetGatewayParameterValues().FirstOrDefault(v => v.Name == name);
        }

        public Parameter GetParameterByName(string name)
        {
            return GetParameters().FirstOrDefault(p => p.Name == name);
        }

        /// <summary>The first stored DN with this number, in any tenant.</summary>
        public DN GetDNByNumber(string number)
        {
            lock (sync)
                return objects.OfType<DN>().FirstOrDefault(d => d.Number == number);
        }

        /// <summary>The one condition object of this type (made on first request).</summary>
        public RuleCondition GetRuleConditionByType(RuleConditionType type)
        {
            return OneOf(() => new RuleCondition { Type = type }, r => r.Type == type);
        }

        public RuleHourType GetRuleHourTypeByType(RuleHoursType type)
        {
            return OneOf(() => new RuleHourType { Type = type }, r => r.Type == type);
        }

        public RuleCallType GetRuleCallTypeByType(RuleCallTypeType type)
        {
            return OneOf(() => new RuleCallType { Type = type }, r => r.Type == type);
        }

        /// <summary>
        /// The stand-in keeps no voicemail box records apart from the extensions themselves, so
        /// there is nothing left to clean once the extensions are deleted.
        /// </summary>
        public void CleanUpVoiceMailBoxInformation()
        {
        }

        #endregion

        #region The store

        T Adopt<T>(T o) where T : ConfigObject
        {
            o.system = this;
            return o;
        }

        T OneOf<T>(Func<T> make, Func<T, bool> match) where T : ConfigObject
        {
            lock (sync)
            {
                T found = objects.OfType<T>().FirstOrDefault(match);
                if (found == null)
                {
                    // Kept in memory now; written with the next Save, which is the one that uses it.
                    found = Adopt(make());
                    Put(found, ++generation);
                }
                return found;
            }
        }

        internal T[] Items<T>(ConfigObject owner) where T : ConfigObject
        {
            lock (sync)
                return objects.OfType<T>().Where(o => o.owner == owner).ToArray();
        }

        /// <summary>Saves o, the objects it holds and any new object it refers to, then writes the file.</summary>
        internal void Store(ConfigObject o)
        {
            lock (sync)
            {
                CheckConnected();
                Put(o, ++generation);
                Write();
            }
        }

        /// <summary>Removes o and everything that depends on it, and drops references to them.</summary>
        internal void Delete(ConfigObject o)
        {
            lock (sync)
            {
                CheckConnected();
                if (o.id == 0 || !objects.Contains(o))
                    return;

                HashSet<ConfigObject> gone = new HashSet<ConfigObject>(new SameObject()) { o };
                bool more = true;
                while (more)
                {
                    more = false;
                    foreach (ConfigObject x in objects)
                    {
                        if (!gone.Contains(x) && x.DependsOn(gone))
                        {
                            gone.Add(x);
                            more = true;
                        }
                    }
                }

                objects.RemoveAll(gone.Contains);
                int gen = ++generation;
                foreach (ConfigObject x in objects)
                    Scrub(x, gone, gen);
                foreach (ConfigObject x in gone)
                {
                    x.id = 0;
                    x.saved = null;
                }
                Write();
            }
        }

        /// <summary>Puts back the values o had at its last Save (with the objects it holds).</summary>
        internal void Refresh(ConfigObject o)
        {
            lock (sync)
            {
                if (o.id != 0)
                    Revert(o, ++generation);
            }
        }

        void CheckConnected()
        {
            if (!connected)
                throw new InvalidOperationException("The configuration store cannot be read: " + path);
        }

        void Put(ConfigObject o, int gen)
        {
            // An object created on an unsaved parent stores the parent first.
            if (o.owner != null && o.owner.Listed && o.owner.id == 0)
                Put(o.owner, gen);

            o.Validate();
            if (o.id == 0)
            {
                o.id = ++lastId;
                objects.Add(o);
            }
            Commit(o, gen);
        }

        /// <summary>Records o's values and stores what it holds: held objects get ids, new listed ones are put.</summary>
        void Commit(ConfigObject o, int gen)
        {
            if (o.mark == gen)
                return;
            o.mark = gen;

            Shape s = Shape.Of(o.GetType());
            foreach (PropertyInfo p in s.Settable)
                Tidy(o, p);
            if (o is Gateway)
                (o as Gateway).DropIncompleteBindings();

            o.saved = s.Settable.Select(p => Copy(p.GetValue(o, null))).ToArray();

            foreach (ConfigObject c in Held(o, s))
            {
                if (c.Listed)
                {
                    if (c.id == 0)
                        Put(c, gen);
                }
                else
                {
                    if (c.id == 0)
                        c.id = ++lastId;
                    Commit(c, gen);
                }
            }
        }

        void Revert(ConfigObject o, int gen)
        {
            if (o.mark == gen)
                return;
            o.mark = gen;

            Shape s = Shape.Of(o.GetType());
            if (o.saved != null && o.saved.Length == s.Settable.Length)
            {
                for (int i = 0; i < s.Settable.Length; i++)
                    s.Settable[i].SetValue(o, Copy(o.saved[i]), null);
            }
            foreach (ConfigObject c in Held(o, s))
            {
                if (!c.Listed)
                    Revert(c, gen);
            }
        }

        void Scrub(ConfigObject o, HashSet<ConfigObject> gone, int gen)
        {
            if (o.mark == gen)
                return;
            o.mark = gen;

            Shape s = Shape.Of(o.GetType());
            for (int i = 0; i < s.Settable.Length; i++)
            {
                PropertyInfo p = s.Settable[i];
                object v = p.GetValue(o, null);
                object w = Without(v, gone);
                if (!ReferenceEquals(v, w))
                    p.SetValue(o, w, null);
                if (o.saved != null && i < o.saved.Length)
                    o.saved[i] = Without(o.saved[i], gone);
            }
            foreach (ConfigObject c in Held(o, s))
            {
                if (!c.Listed)
                    Scrub(c, gone, gen);
            }
        }

        /// <summary>A stored list never holds "nothing": null arrays become empty, null entries go.</summary>
        static void Tidy(ConfigObject o, PropertyInfo p)
        {
            Type t = p.PropertyType;
            if (t.IsArray && typeof(ConfigObject).IsAssignableFrom(t.GetElementType()))
            {
                ConfigObject[] a = p.GetValue(o, null) as ConfigObject[];
                if (a == null || a.Contains(null))
                    p.SetValue(o, ArrayOf(t.GetElementType(), a == null ? new ConfigObject[0] : a.Where(x => x != null)), null);
            }
            else if (t == typeof(Dictionary<string, string>) && p.GetValue(o, null) == null)
            {
                p.SetValue(o, new Dictionary<string, string>(), null);
            }
        }

        /// <summary>The objects o refers to through its public properties.</summary>
        static IEnumerable<ConfigObject> Held(ConfigObject o, Shape s)
        {
            List<ConfigObject> found = new List<ConfigObject>();
            foreach (PropertyInfo p in s.Links)
            {
                object v = p.GetValue(o, null);
                if (v is ConfigObject)
                    found.Add((ConfigObject)v);
                else if (v is ConfigObject[])
                    found.AddRange(((ConfigObject[])v).Where(x => x != null));
            }
            return found;
        }

        static object Without(object v, HashSet<ConfigObject> gone)
        {
            ConfigObject c = v as ConfigObject;
            if (c != null)
                return gone.Contains(c) ? null : v;

            ConfigObject[] a = v as ConfigObject[];
            if (a == null || !a.Any(gone.Contains))
                return v;
            return ArrayOf(v.GetType().GetElementType(), a.Where(x => !gone.Contains(x)));
        }

        static Array ArrayOf(Type element, IEnumerable<ConfigObject> items)
        {
            ConfigObject[] list = items.ToArray();
            Array r = Array.CreateInstance(element, list.Length);
            Array.Copy(list, r, list.Length);
            return r;
        }

        /// <summary>A copy that later changes to the live object do not reach.</summary>
        static object Copy(object v)
        {
            if (v is Array)
                return ((Array)v).Clone();
            if (v is Dictionary<string, string>)
                return new Dictionary<string, string>((Dictionary<string, string>)v);
            return v;
        }

        void Write()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string tmp = path + ".tmp";
            using (FileStream fs = File.Create(tmp))
                new BinaryFormatter().Serialize(fs, this);
            if (File.Exists(path))
                File.Delete(path);
            File.Move(tmp, path);
            stamp = Stamp(path);
        }

        static string Stamp(string file)
        {
            FileInfo f = new FileInfo(file);
            return f.Exists ? f.Length + ":" + f.LastWriteTimeUtc.Ticks : string.Empty;
        }

        static PhoneSystem Open(string file)
        {
            PhoneSystem ps;
            if (!File.Exists(file))
            {
                ps = Installed();
            }
            else
            {
                try
                {
                    using (FileStream fs = File.OpenRead(file))
                        ps = (PhoneSystem)new BinaryFormatter().Deserialize(fs);
                    ps.connected = true;
                    // The file holds each object's values at its last Save; put those back.
                    int gen = ++ps.generation;
                    foreach (ConfigObject o in ps.objects)
                        ps.Revert(o, gen);
                }
                catch (Exception)
                {
                    ps = new PhoneSystem();
                }
            }
            ps.path = file;
            ps.stamp = Stamp(file);
            return ps;
        }

        /// <summary>
        /// A newly installed system: one tenant with the park extensions of the default park and
        /// unpark codes (*0 and *1, the ones a restore makes when the PARK and UNPARK parameters
        /// are missing), the VERSION parameter, the system prompt set and the gateway parameter catalogue.
        /// </summary>
        static PhoneSystem Installed()
        {
            PhoneSystem ps = new PhoneSystem();
            ps.connected = true;

            Tenant tenant = ps.CreateTenant();
            tenant.Name = "default";
            ParkExtension park = tenant.CreateParkExtension();
            park.Number = "*0";
            ParkExtension unpark = tenant.CreateParkExtension();
            unpark.Number = "*1";

            Parameter version = ps.CreateParameter();
            version.Name = "VERSION";
            version.Description = "Phone system version";
            version.Type = ParameterType.String;
            version.Value = InstalledVersion;

            PromptSet prompts = ps.CreatePromptSet();
            prompts.PromptSetName = "English";
            prompts.Folder = SystemPromptFolder;
            prompts.Description = "System prompt set";
            prompts.LanguageCode = "en";
            prompts.CultureCode = "en-us";
            prompts.PromptSetType = PromptSetType.PS_Sys;

            // The gateway parameter catalogue: the parameters and values the program names itself.
            List<ConfigObject> catalogue = new List<ConfigObject>();
            foreach (string name in new[] { "FromUserPart", "FromDisplayName", "RemotePartyIDCallingPartyDisplayName", "RemotePartyIDCallingPartyUserPart", "RemotePartyIDCallingPartyHostPart" })
                catalogue.Add(ps.Adopt(new GatewayParameter { Name = name }));
            foreach (string name in new[] { "$OutboundCallerId", "$GWHostPort" })
                catalogue.Add(ps.Adopt(new GatewayParameterValue { Name = name }));

            // Kept in memory until the first Save writes the file.
            int gen = ++ps.generation;
            foreach (ConfigObject o in catalogue)
                ps.Put(o, gen);
            ps.Put(tenant, gen);
            ps.Put(park, gen);
            ps.Put(unpark, gen);
            ps.Put(version, gen);
            ps.Put(prompts, gen);
            return ps;
        }

        #endregion

        /// <summary>The public properties of a configuration type that the store works with.</summary>
        sealed class Shape
        {
            static readonly Dictionary<Type, Shape> shapes = new Dictionary<Type, Shape>();

            /// <summary>Public read/write properties, by name: the values a Save records.</summary>
            internal PropertyInfo[] Settable;

            /// <summary>Public readable properties that refer to configuration objects.</summary>
            internal PropertyInfo[] Links;

            internal static Shape Of(Type t)
            {
                lock (shapes)
                {
                    Shape s;
                    if (!shapes.TryGetValue(t, out s))
                    {
                        PropertyInfo[] all = t.GetProperties(BindingFlags.Instance | BindingFlags.Public)
                            .Where(p => p.GetIndexParameters().Length == 0 && p.GetGetMethod() != null)
                            .OrderBy(p => p.Name, StringComparer.Ordinal).ToArray();
                        s = new Shape
                        {
                            Settable = all.Where(p => p.GetSetMethod() != null).ToArray(),
                            Links = all.Where(p => typeof(ConfigObject).IsAssignableFrom(p.PropertyType) ||
                                                   (p.PropertyType.IsArray && typeof(ConfigObject).IsAssignableFrom(p.PropertyType.GetElementType()))).ToArray()
                        };
                        shapes[t] = s;
                    }
                    return s;
                }
            }
        }

        /// <summary>Compares objects by identity (GetHashCode is the store id, which changes on Save).</summary>
        sealed class SameObject : IEqualityComparer<ConfigObject>
        {
            public bool Equals(ConfigObject a, ConfigObject b)
            {
                return ReferenceEquals(a, b);
            }

            public int GetHashCode(ConfigObject o)
            {
                return RuntimeHelpers.GetHashCode(o);
            }
        }
    }
}
