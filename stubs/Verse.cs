// Stand-in for the game's Verse namespace: mod loading, settings, translation, defs, things,
// maps, pawns and hediffs, with the members the mod and the example call.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;
using UnityEngine;

namespace Verse
{
    public abstract class Mod
    {
        private ModSettings modSettings;

        public ModContentPack Content { get; }

        protected Mod(ModContentPack content)
        {
            Content = content;
        }

        private string SettingsPath => Path.Combine(Scribe.ConfigFolder, $"Mod_{Content.PackageId}_{GetType().Name}.xml");

        public T GetSettings<T>() where T : ModSettings, new()
        {
            if (modSettings == null)
            {
                modSettings = new T();
                Scribe.Load(SettingsPath, modSettings);
            }
            return (T)modSettings;
        }

        public void WriteSettings()
        {
            if (modSettings != null)
            {
                Scribe.Save(SettingsPath, modSettings);
            }
        }

        public virtual string SettingsCategory() => "";

        public virtual void DoSettingsWindowContents(Rect inRect)
        {
        }
    }

    public abstract class ModSettings
    {
        public virtual void ExposeData()
        {
        }
    }

    /// <summary>The mod's folder and the packageId its About/About.xml gives.</summary>
    public class ModContentPack
    {
        public readonly string RootDir;
        public readonly string PackageId;

        public ModContentPack(string rootDir)
        {
            RootDir = rootDir;
            PackageId = XElement.Load(Path.Combine(rootDir, "About", "About.xml")).Element("packageId").Value;
        }
    }

    /// <summary>
    /// Loads a mod's Keyed strings and applies its Patches to the game's own defs, then builds the
    /// ThingDefs with their mod extensions.
    /// </summary>
    public static class LoadedModManager
    {
        private const string GameDefs = "<Defs><ThingDef><defName>GeneExtractor</defName></ThingDef></Defs>";

        public static void LoadMod(ModContentPack content)
        {
            foreach (XmlElement entry in XmlFiles(content, "Languages/English/Keyed"))
            {
                Translator.keyed[entry.Name] = entry.InnerText;
            }

            XmlDocument defs = new XmlDocument();
            defs.LoadXml(GameDefs);
            foreach (XmlElement operation in XmlFiles(content, "Patches"))
            {
                // Every operation is applied as an add of mod extensions whatever its Class
                // attribute names, and an xpath that matches nothing is passed over silently; the
                // game chooses the operation by its Class and reports a patch that fails.
                foreach (XmlElement target in defs.SelectNodes(operation["xpath"].InnerText))
                {
                    XmlElement extensions = target["modExtensions"] ?? (XmlElement)target.AppendChild(defs.CreateElement("modExtensions"));
                    foreach (XmlNode li in operation["value"].ChildNodes)
                    {
                        extensions.AppendChild(defs.ImportNode(li, true));
                    }
                }
            }

            foreach (XmlElement node in defs.SelectNodes("Defs/ThingDef"))
            {
                DefDatabase<ThingDef>.Add(new ThingDef
                {
                    defName = node["defName"].InnerText,
                    modExtensions = node["modExtensions"]?.ChildNodes.OfType<XmlElement>().Select(MakeExtension).ToList(),
                });
            }
        }

        /// <summary>The child elements of the root of every XML file in the mod's folder.</summary>
        private static IEnumerable<XmlElement> XmlFiles(ModContentPack content, string folder)
        {
            return Directory.GetFiles(Path.Combine(content.RootDir, folder), "*.xml").OrderBy(file => file).SelectMany(file =>
            {
                XmlDocument document = new XmlDocument();
                document.Load(file);
                return document.DocumentElement.ChildNodes.OfType<XmlElement>();
            });
        }

        /// <summary>Makes the extension named by li Class and sets its public fields from the child elements.</summary>
        private static DefModExtension MakeExtension(XmlElement li)
        {
            Type type = AppDomain.CurrentDomain.GetAssemblies().Select(assembly => assembly.GetType(li.GetAttribute("Class"))).First(found => found != null);
            object extension = Activator.CreateInstance(type);
            foreach (XmlElement child in li.ChildNodes.OfType<XmlElement>())
            {
                FieldInfo field = type.GetField(child.Name);
                field.SetValue(extension, Convert.ChangeType(child.InnerText, field.FieldType, CultureInfo.InvariantCulture));
            }
            return (DefModExtension)extension;
        }
    }

    public static class DefDatabase<T> where T : Def
    {
        private static readonly Dictionary<string, T> defs = new Dictionary<string, T>();

        public static void Add(T def) => defs[def.defName] = def;

        /// <summary>
        /// A missing name throws KeyNotFoundException in this stub, where the game's GetNamed logs
        /// an error and returns null.
        /// </summary>
        public static T GetNamed(string defName) => defs[defName];
    }

    public static class Translator
    {
        internal static readonly Dictionary<string, string> keyed = new Dictionary<string, string>();

        /// <summary>An unknown key comes back as the key itself.</summary>
        public static string Translate(this string key, params object[] args)
        {
            return keyed.TryGetValue(key, out string text) ? string.Format(text, args) : key;
        }
    }

    /// <summary>Reads and writes settings files; the host chooses the folder.</summary>
    public static class Scribe
    {
        public static string ConfigFolder = ".";
        internal static XElement node;
        internal static bool saving;

        internal static void Load(string path, ModSettings settings)
        {
            node = File.Exists(path) ? XElement.Load(path) : new XElement("SettingsBlock");
            saving = false;
            settings.ExposeData();
        }

        internal static void Save(string path, ModSettings settings)
        {
            node = new XElement("SettingsBlock");
            saving = true;
            settings.ExposeData();
            saving = false;
            Directory.CreateDirectory(ConfigFolder);
            node.Save(path);
        }
    }

    public static class Scribe_Values
    {
        /// <summary>Saves the value, or loads it back; a missing element gives the default.</summary>
        public static void Look<T>(ref T value, string label, T defaultValue = default)
        {
            if (Scribe.saving)
            {
                Scribe.node.Add(new XElement(label, Convert.ToString(value, CultureInfo.InvariantCulture)));
                return;
            }
            XElement element = Scribe.node.Element(label);
            value = element == null ? defaultValue : (T)Convert.ChangeType(element.Value, typeof(T), CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// No window here: each control is drawn as a line on the console. A slider or checkbox takes
    /// the input the host queued for its number (counted from 1 on each drawing), else keeps its value.
    /// </summary>
    public class Listing_Standard
    {
        public static readonly Dictionary<int, float> QueuedSliders = new Dictionary<int, float>();
        public static readonly HashSet<int> QueuedToggles = new HashSet<int>();
        private int sliders;
        private int checkboxes;

        public void Begin(Rect rect)
        {
            sliders = 0;
            checkboxes = 0;
        }

        public void End()
        {
        }

        public void Label(string label) => Console.WriteLine(label);

        public void Gap() => Console.WriteLine();

        public float Slider(float value, float min, float max)
        {
            if (QueuedSliders.Remove(++sliders, out float queued))
            {
                value = queued;
            }
            Console.WriteLine(FormattableString.Invariant($"  slider {sliders}: {value} ({min} to {max})"));
            return value;
        }

        public void CheckboxLabeled(string label, ref bool checkOn, string tooltip = null)
        {
            if (QueuedToggles.Remove(++checkboxes))
            {
                checkOn = !checkOn;
            }
            Console.WriteLine($"  checkbox {checkboxes}: {label} [{(checkOn ? "on" : "off")}]" + (tooltip == null ? "" : " - " + tooltip));
        }
    }

    public class Def
    {
        public string defName;
        public List<DefModExtension> modExtensions;

        public T GetModExtension<T>() where T : DefModExtension => modExtensions?.OfType<T>().FirstOrDefault();
    }

    public class DefModExtension
    {
    }

    public class ThingDef : Def
    {
    }

    public class GeneDef : Def
    {
        public int biostatArc;
    }

    public class HediffDef : Def
    {
    }

    public class Thing
    {
        public ThingDef def;
        public Map Map;
    }

    public class ThingWithComps : Thing
    {
        public readonly List<ThingComp> comps = new List<ThingComp>();

        public T TryGetComp<T>() where T : ThingComp => comps.OfType<T>().FirstOrDefault();
    }

    public class ThingComp
    {
    }

    public class Building : ThingWithComps
    {
    }

    public static class GenSpawn
    {
        /// <summary>
        /// This stub takes no cell and only records the map and the list entry, where the game's
        /// Spawn takes a position and runs the thing's SpawnSetup.
        /// </summary>
        public static Thing Spawn(Thing thing, Map map)
        {
            thing.Map = map;
            map.listerThings.AllThings.Add(thing);
            return thing;
        }
    }

    public class Map
    {
        public readonly ListerThings listerThings = new ListerThings();
    }

    public class ListerThings
    {
        public readonly List<Thing> AllThings = new List<Thing>();
    }

    public static class Find
    {
        public static readonly List<Map> Maps = new List<Map>();
    }

    public class Pawn : ThingWithComps
    {
        public Pawn_GeneTracker genes = new Pawn_GeneTracker();
        public Pawn_HealthTracker health = new Pawn_HealthTracker();
    }

    public class Pawn_GeneTracker
    {
        public readonly List<Gene> GenesListForReading = new List<Gene>();
    }

    public class Gene
    {
        public GeneDef def;
        public bool Active = true;
    }

    public class GeneSet
    {
        public readonly List<GeneDef> GenesListForReading = new List<GeneDef>();
    }

    public class Pawn_HealthTracker
    {
        public readonly HediffSet hediffSet = new HediffSet();
    }

    public class HediffSet
    {
        public readonly List<Hediff> hediffs = new List<Hediff>();

        public Hediff GetFirstHediffOfDef(HediffDef def) => hediffs.FirstOrDefault(hediff => hediff.def == def);
    }

    public class Hediff
    {
        public HediffDef def;
        public readonly List<HediffComp> comps = new List<HediffComp>();

        public T TryGetComp<T>() where T : HediffComp => comps.OfType<T>().FirstOrDefault();
    }

    public class HediffComp
    {
    }

    public class HediffComp_Disappears : HediffComp
    {
        public int ticksToDisappear;
    }

    public static class Log
    {
        /// <summary>
        /// Writes to the console here, not to the game's log.
        /// </summary>
        public static void Message(string text) => Console.WriteLine(text);
    }

    public static class GenCollection
    {
        /// <summary>
        /// Draws from Random.Shared rather than the game's seeded Rand, so a pick cannot be
        /// repeated by seeding.
        /// </summary>
        public static T RandomElement<T>(this IList<T> list) => list[Random.Shared.Next(list.Count)];
    }
}
