// Stand-in for the BepInEx plug-in loader (BaseUnityPlugin, Paths, BepInPlugin), its configuration
// (BepInEx.Configuration: ConfigFile, ConfigEntry, ConfigDescription, acceptable values) and its
// logging (BepInEx.Logging.ManualLogSource), written from what the mod calls. The config file is
// read and written in BepInEx's text form; the log goes to the console.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }
    }

    // Le chargeur (l'hôte) les règle avant de charger un plug-in.
    public static class Paths
    {
        public static string PluginPath { get; set; } = Path.Combine("BepInEx", "plugins");
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        // Faits avant Awake, d'après le [BepInPlugin] de la classe, comme le fait le chargeur.
        protected BaseUnityPlugin()
        {
            var infos = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(infos.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, infos.GUID + ".cfg"), false, infos);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogInfo(object data) { Ecrire("Info", data); }
        public void LogWarning(object data) { Ecrire("Warning", data); }

        void Ecrire(string niveau, object data) { Console.WriteLine($"[{niveau,-7}:{SourceName}] {data}"); }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        /// <summary>
        /// The tags argument is ignored and never stored, unlike BepInEx, whose ConfigDescription
        /// keeps them in its Tags property.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class AcceptableValueBase
    {
        internal abstract object Borner(object valeur, object defaut);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        readonly T min, max;

        public AcceptableValueRange(T minValue, T maxValue) { min = minValue; max = maxValue; }

        internal override object Borner(object valeur, object defaut)
        {
            return min.CompareTo(valeur) > 0 ? min : max.CompareTo(valeur) < 0 ? max : valeur;
        }
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        readonly T[] valeurs;

        public AcceptableValueList(params T[] acceptableValues) { valeurs = acceptableValues; }

        /// <summary>
        /// A value that is not in the list falls back to the entry's own default in this stub,
        /// whereas BepInEx's AcceptableValueList falls back to the first value in the list.
        /// </summary>
        internal override object Borner(object valeur, object defaut)
        {
            return valeurs.Contains((T)valeur) ? valeur : defaut;
        }
    }

    public abstract class ConfigEntryBase
    {
        internal readonly string Section, Cle;
        internal readonly ConfigDescription Description;

        internal ConfigEntryBase(string section, string cle, ConfigDescription description)
        {
            Section = section;
            Cle = cle;
            Description = description;
        }

        internal abstract Type TypeReglage { get; }
        internal abstract string Texte(bool parDefaut);
        internal abstract void Lire(string texte);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        readonly ConfigFile fichier;
        readonly T defaut;
        T valeur;

        internal ConfigEntry(ConfigFile fichier, string section, string cle, T defaut, ConfigDescription description)
            : base(section, cle, description)
        {
            this.fichier = fichier;
            this.defaut = defaut;
            valeur = Borner(defaut);
        }

        // Une valeur changée est bornée puis enregistrée aussitôt dans le fichier.
        public T Value
        {
            get { return valeur; }
            set
            {
                value = Borner(value);
                if (EqualityComparer<T>.Default.Equals(valeur, value)) return;
                valeur = value;
                fichier.Enregistrer();
            }
        }

        T Borner(T v)
        {
            return Description.AcceptableValues == null ? v : (T)Description.AcceptableValues.Borner(v, defaut);
        }

        internal override Type TypeReglage { get { return typeof(T); } }

        internal override string Texte(bool parDefaut)
        {
            object v = parDefaut ? defaut : valeur;
            return v is bool b ? (b ? "true" : "false") : Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        internal override void Lire(string texte)
        {
            try
            {
                valeur = Borner((T)(typeof(T).IsEnum ? Enum.Parse(typeof(T), texte, true)
                    : Convert.ChangeType(texte, typeof(T), CultureInfo.InvariantCulture)));
            }
            catch (Exception e) when (e is FormatException || e is OverflowException || e is ArgumentException)
            {
                Console.WriteLine($"[Warning:BepInEx] {Section}.{Cle} = « {texte} » illisible : valeur par défaut gardée.");
            }
        }
    }

    // Fichier <ConfigPath>/<GUID>.cfg : sections [Section], descriptions en lignes « ## », « Cle = valeur ».
    // Les réglages lus mais pas encore liés (orphelins) sont gardés d'un enregistrement à l'autre.
    public class ConfigFile
    {
        readonly string chemin;
        readonly BepInPlugin proprietaire;
        readonly Dictionary<(string, string), ConfigEntryBase> entrees = new Dictionary<(string, string), ConfigEntryBase>();
        readonly Dictionary<(string, string), string> orphelins = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            chemin = configPath;
            proprietaire = ownerMetadata;
            if (File.Exists(chemin))
            {
                string section = "";
                foreach (string brute in File.ReadAllLines(chemin))
                {
                    string ligne = brute.Trim();
                    int egal = ligne.IndexOf('=');
                    if (ligne.StartsWith("#")) continue;
                    if (ligne.StartsWith("[") && ligne.EndsWith("]")) section = ligne.Substring(1, ligne.Length - 2).Trim();
                    else if (egal > 0) orphelins[(section, ligne.Substring(0, egal).Trim())] = ligne.Substring(egal + 1).Trim();
                }
            }
            else if (saveOnInit) Enregistrer();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        // Reprend la valeur du fichier s'il en a une, sinon le défaut, puis enregistre le fichier.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            if (entrees.TryGetValue((section, key), out ConfigEntryBase deja)) return (ConfigEntry<T>)deja;
            var entree = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            if (orphelins.Remove((section, key), out string texte)) entree.Lire(texte);
            entrees[(section, key)] = entree;
            Enregistrer();
            return entree;
        }

        internal void Enregistrer()
        {
            var texte = new StringBuilder();
            texte.AppendLine($"## Settings file was created by plugin {proprietaire.Name} v{proprietaire.Version}");
            texte.AppendLine($"## Plugin GUID: {proprietaire.GUID}").AppendLine();
            foreach (string section in entrees.Keys.Concat(orphelins.Keys).Select(k => k.Item1).Distinct().OrderBy(s => s, StringComparer.Ordinal))
            {
                texte.AppendLine($"[{section}]").AppendLine();
                foreach (ConfigEntryBase e in entrees.Values.Where(e => e.Section == section))
                {
                    foreach (string ligne in e.Description.Description.Split('\n')) texte.AppendLine("## " + ligne);
                    texte.AppendLine("# Setting type: " + e.TypeReglage.Name);
                    texte.AppendLine("# Default value: " + e.Texte(true));
                    texte.AppendLine(e.Cle + " = " + e.Texte(false)).AppendLine();
                }
                foreach (var o in orphelins.Where(o => o.Key.Item1 == section)) texte.AppendLine(o.Key.Item2 + " = " + o.Value).AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(chemin)));
            File.WriteAllText(chemin, texte.ToString());
        }
    }
}
