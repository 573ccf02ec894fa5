/*
 * Sets up the she-wolf transformation and runs it. Configurer binds the settings, and it must run
 * first, because CreerEffet and the other builders read them. Next, the drops and essence prefabs
 * are cloned from existing game items and given procedurally built meshes, and the essence carries
 * the SE_Louve effect. CreerRecette needs Gouttes and Essence already assigned.
 * EnregistrerDansZNetScene then adds the drops to the Wolf prefab and attaches the recipe to a
 * cauldron. At runtime, Crocs turns the wolf's melee attacks into a fang weapon, PreparerAttaque
 * rotates its combo, and Debut and Fin switch the per-player state found through LouveJoueur.Tous.
 * The static caches are built once, on first successful use, and are never cleared here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace MelvoLin;

// La louve : pouvoir de transformation.
//
// On fabrique une essence de phéromone de loup en mêlant dans le chaudron à hydromel
// les gouttes récoltées sur les loups (les loups tués en donnent de temps en temps).
// On l'avale : on prend la forme d'une louve, plus rapide, dont les crocs reprennent les
// attaques du loup du jeu. Ni la déconnexion ni la mort n'y mettent fin : la
// transformation ne s'achève qu'avec son temps.
public static class Louve
{
    /// <summary>
    /// Prefab and status-effect names. EnregistrerDansZNetScene finds the recipe by comparing each
    /// recipe's object name with NomRecetteEssence, which is the name CreerRecette passes to
    /// Outils3D.Recette, so the two must stay equal.
    /// </summary>
    public const string NomGouttes = "LouvePheromoneGouttes";
    public const string NomEssence = "LouvePheromoneEssence";
    public const string NomRecetteEssence = "Recipe_LouvePheromoneEssence";
    public const string NomEffet = "SE_RalvevelLouve";

    // Données de session (ZDO).
    public const string CleRestant = "ralvevel_louve_restant";
    public const string CleLouve = "ralvevel_louve";
    public const string CleLaisse = "ralvevel_louve_laisse";
    public const string RpcLaisse = "RalvevelLouve_Laisse";
    /// <summary>
    /// Both hashes are computed once, when the class initialises, from the key strings just above,
    /// so renaming a key also changes its hash.
    /// </summary>
    public static readonly int HashLouve = CleLouve.GetStableHashCode();
    public static readonly KeyValuePair<int, int> HashLaisse = ZDO.GetHashZDOID(CleLaisse);

    /// <summary>
    /// Built by the first successful call to Crocs and returned as-is afterwards. Damage values and
    /// the wolf attacks copied at that moment stay fixed for the rest of the session.
    /// </summary>
    private static ItemDrop crocs;
    /// <summary>
    /// The three primary attacks of the fangs, in order. PreparerAttaque indexes them with
    /// LouveJoueur.PreparerCoup(combo.Length).
    /// </summary>
    private static Attack[] combo;
    /// <summary>
    /// Maps a raw item's prefab name to its cooked prefab. It is filled by the first VersionCuite
    /// call made while ZNetScene exists, and it is not refreshed after that.
    /// </summary>
    private static Dictionary<string, GameObject> versionsCuites;

    // Matériaux du collier porté sous forme de louve : le cuir teint et l'anneau.
    private static Material[] materiauxCollier;

    // Matériau de la laisse (cuir teint).
    private static Material materiauCorde;
    /// <summary>
    /// Time.time of the last message Dire showed. It is static, so the 0.8 s spacing is shared by
    /// every call, whatever the message.
    /// </summary>
    private static float dernierMessage;

    // Version des réglages écrite dans le fichier : voir Configurer.
    public static ConfigEntry<int> VersionReglages;

    /// <summary>
    /// Several of these values are read only at build time: duration, speed and damage boost in
    /// CreerEffet, fang damage in Crocs, drop counts in EnregistrerDansZNetScene. Editing one later
    /// only affects objects built afterwards.
    /// </summary>
    public static ConfigEntry<float> DureeMinutes;
    public static ConfigEntry<float> Chance;
    public static ConfigEntry<int> GouttesMin;
    public static ConfigEntry<int> GouttesMax;
    public static ConfigEntry<int> GouttesParEssence;
    public static ConfigEntry<float> BonusVitesse;
    public static ConfigEntry<float> DegatsPerforants;
    public static ConfigEntry<float> DegatsTranchants;
    public static ConfigEntry<float> BoostDegats;
    public static ConfigEntry<float> LongueurLaisse;
    public static ConfigEntry<float> RayonInstinct;
    public static ConfigEntry<string> CouleurCollierHex;
    public static ConfigEntry<string> CouleurLaisseHex;
    public static ConfigEntry<float> VitesseAttaques;
    public static ConfigEntry<float> DistanceBond;

    /// <summary>
    /// CreerRecette dereferences Gouttes and uses Essence, so both must be assigned before it runs.
    /// Effet is assigned inside CreerEssence as a side effect.
    /// </summary>
    public static GameObject Gouttes;
    public static GameObject Essence;
    public static SE_Louve Effet;

    // Multiplicateur de dégâts par défaut (1.2 = +20 %), et l'ancienne valeur 1.5.
    public const float BoostDegatsDefaut = 1.20f;
    public const float BoostDegatsAncien = 1.50f;

    // ====================================================================== //
    //  Configuration
    // ====================================================================== //

    public static void Configurer(ConfigFile config)
    {
        // Bind returns the value already stored in the config file and uses the default only when
        // the key is missing. Section and key names are what the file stores, so renaming them
        // drops users' saved values.
        DureeMinutes = config.Bind( // Durée
            "Louve",
            "DureeMinutes",
            45f,
            "Length of the she-wolf transformation (minutes of play): neither logging out nor dying ends it.\nDurée de la transformation en louve (minutes de jeu) : ni la déconnexion ni la mort n'y mettent fin.");
        // Clamped to 0–1 when the wolf drop entry is built.
        Chance = config.Bind<float>( // Chance
            "Louve",
            "ChanceGouttes",
            0.5f,
            "Chance that a killed wolf drops pheromones (0.5 = 50 %).\nChance qu'un loup tué laisse des gouttes de phéromones (0.5 = 50 %).");
        // Raised to at least 1 when the drop entry is built.
        GouttesMin = config.Bind<int>(
            "Louve",
            "GouttesMin",
            1,
            "Minimum number of drops.\nNombre minimal de gouttes laissées.");
        // If set below GouttesMin, GouttesMin is used as the upper bound instead.
        GouttesMax = config.Bind<int>(
            "Louve",
            "GouttesMax",
            5,
            "Maximum number of drops.\nNombre maximal de gouttes laissées.");
        // Raised to at least 1 by CreerRecette. Note that the drops stack to 100, more than the
        // default of 30.
        GouttesParEssence = config.Bind<int>(
            "Louve",
            "GouttesParEssence",
            30,
            "Drops needed for one essence (mead cauldron).\nGouttes nécessaires pour une essence (chaudron à hydromel).");
        BonusVitesse = config.Bind<float>(
            "Louve",
            "BonusVitesse",
            0.4f,
            "Extra movement speed as a she-wolf (0.4 = +40 %).\nVitesse de déplacement en plus sous forme de louve (0.4 = +40 %).");
        DegatsPerforants = config.Bind<float>(
            "Louve",
            "DegatsPerforants",
            35f,
            "Pierce damage of the fangs (bite).\nDégâts perforants des crocs (morsure).");
        DegatsTranchants = config.Bind<float>(
            "Louve",
            "DegatsTranchants",
            25f,
            "Slash damage of the fangs and paws.\nDégâts tranchants des crocs et des pattes.");
        // CreerEffet never lets this fall below 1, so a smaller value cannot weaken the she-wolf.
        BoostDegats = config.Bind<float>(
            "Louve",
            "BoostDegats",
            BoostDegatsDefaut,
            "Multiplier for all damage dealt as a she-wolf (1.2 = +20 %).\nMultiplicateur de tous les dégâts infligés sous forme de louve (1.2 = +20 %).");
        LongueurLaisse = config.Bind<float>( // Apparence
            "Louve",
            "LongueurLaisse",
            4f,
            "Leash length, in metres.\nLongueur de la laisse en mètres.");
        RayonInstinct = config.Bind<float>(
            "Louve",
            "RayonInstinct",
            45f,
            "Radius (metres) in which the she-wolf's instinct makes living creatures glow.\nRayon (mètres) dans lequel l'instinct de la louve fait briller les êtres vivants.");
        // Parsed by Outils3D.Couleur only once, the first time MateriauxCollier builds the
        // materials; the colour given beside it there is passed as a second argument.
        CouleurCollierHex = config.Bind<string>(
            "Louve",
            "CouleurCollierHex",
            "#E05297",
            "Colour of the leather collar.\nCouleur du collier en cuir.");
        CouleurLaisseHex = config.Bind<string>(
            "Louve",
            "CouleurLaisseHex",
            "#2B1B17",
            "Colour of the leather leash.\nCouleur de la laisse en cuir.");
        VitesseAttaques = config.Bind<float>( // Attaques
            "Louve",
            "VitesseAttaques",
            1.25f,
            "Speed of the she-wolf's attacks (1 = as fast as the game's wolves).\nVitesse des attaques de la louve (1 = comme les loups du jeu).");
        DistanceBond = config.Bind<float>(
            "Louve",
            "DistanceBond",
            4.5f,
            "Length of the pounce (secondary attack), in metres.\nLongueur du bond (attaque secondaire), en mètres.");

        // Migration des réglages : l'ancien défaut de 50 gouttes par essence passe à 30.
        // Seule l'ancienne valeur par défaut est remplacée, une valeur choisie reste
        // respectée ; un fichier né avec cette version bascule directement.
        VersionReglages = config.Bind(
            "Louve",
            "VersionReglages",
            0,
            "Settings version, managed by the mod: do not change it.\nVersion des réglages, gérée par le mod : ne pas la modifier.");
        // Example: an older file has no VersionReglages key, so it binds 0. If GouttesParEssence
        // still holds exactly 50, it becomes 30, and the version is then set to 1 so the migration
        // never runs again. A new file gets the default of 30 and is only stamped with version 1.
        if (VersionReglages.Value < 1)
        {
            if (GouttesParEssence.Value == 50)
            {
                GouttesParEssence.Value = 30;
            }

            VersionReglages.Value = 1;
        }
    }

    // ====================================================================== //
    //  Objets
    // ====================================================================== //

    // Les gouttes de phéromones : prefab calqué sur la résine (valeur 0).
    // Empilement large pour la cuve d'hydromel.
    public static GameObject CreerGouttes(ObjectDB db, Transform conteneur)
    {
        // Tries the template items in order and keeps the first one present in ObjectDB. If none
        // exist the method returns null, and the caller must cope with a missing Gouttes.
        GameObject modele = new[] { "Resin", "Honey", "Guck" }
            .Select(db.GetItemPrefab)
            .FirstOrDefault(p => p != null);
        if (modele == null)
        {
            return null;
        }

        // The clone keeps the template's components, including the ItemDrop read below. It is
        // parented to conteneur with local coordinates, then its scale is reset so the new model
        // is not resized by the template's scale.
        GameObject prefab = UnityEngine.Object.Instantiate(modele, conteneur, false);
        prefab.name = NomGouttes;
        prefab.transform.localScale = Vector3.one;
        Outils3D.ViderModeles(prefab);

        var maillage = new Maillage();
        // Three drops of decreasing height. Offsets are scaled by 3.5, so the second drop sits at
        // (0.126, 0, 0.042) with height 0.1575 and the third at (-0.042, 0, 0.119).
        Goutte(maillage, new Vector3(0f, 0f, 0f), 0.217f);
        Goutte(maillage, new Vector3(0.036f, 0f, 0.012f) * 3.5f, 0.1575f);
        Goutte(maillage, new Vector3(-0.012f, 0f, 0.034f) * 3.5f, 0.12599999f);
        Mesh mesh = maillage.Creer("Louve_Gouttes");

        // Résine chauffée à l'hydromel : nuance chaude, pas le brun de la résine.
        Color couleur = new Color(1f, 0.386f, 0.584f);
        GameObject modeleItem = Outils3D.Objet("Gouttes_Modele", mesh, new[]
        {
            Outils3D.Materiau(db, "Louve_Gouttes", couleur, 0.92f, 0f),
        }, prefab.transform);

        // The collider follows the mesh bounds with 0.01 added to each axis, which keeps even a
        // very thin mesh pickable.
        var collider = modeleItem.AddComponent<BoxCollider>();
        collider.center = mesh.bounds.center;
        collider.size = mesh.bounds.size + (Vector3.one * 0.01f);

        var drop = prefab.GetComponent<ItemDrop>();
        // Points the item at this new prefab, so a dropped stack spawns the drops object rather
        // than the template.
        drop.m_itemData.m_dropPrefab = prefab;
        ItemDrop.ItemData.SharedData infos = drop.m_itemData.m_shared;
        infos.m_name = Textes.Jeton("gouttes_nom");
        infos.m_description = Textes.Jeton("gouttes_desc");
        infos.m_itemType = ItemDrop.ItemData.ItemType.Material;
        infos.m_maxStackSize = 100;
        infos.m_weight = 0.1f;
        infos.m_teleportable = true;
        infos.m_value = 0;

        // If rendering fails, the template's icons are left in place.
        Sprite icone = Outils3D.RendreIcone(modeleItem, new Vector3(0.4f, 0.55f, -1f), NomGouttes);
        if (icone != null)
        {
            infos.m_icons = new[] { icone };
        }

        return prefab;
    }

    /// <summary>
    /// Builds one teardrop as a tube of 20 rings around a vertical axis.
    /// </summary>
    private static void Goutte(Maillage m, Vector3 pied, float hauteur)
    {
        // Larme : effilée en haut, bombée en bas.
        var centre = new List<Vector3>();
        var rayons = new List<float>();
        const int anneaux = 20;
        for (int i = 0; i < anneaux; i++)
        {
            // The angle runs from 0 to π. At i = 0, y equals hauteur, the tip. At i = 19, y is 0,
            // the base. Radius is sin(a)·sin(a/2)·0.36·hauteur: at a = π/2 it is about
            // 0.255·hauteur at mid-height, and it keeps growing a little lower down before closing
            // at the base, which gives the bulge at the bottom.
            float angle = Mathf.PI * i / (anneaux - 1);
            float y = ((Mathf.Cos(angle) + 1f) * 0.5f) * hauteur;
            float r = Mathf.Sin(angle) * Mathf.Sin(angle * 0.5f) * hauteur * 0.36f;
            centre.Add(pied + new Vector3(0f, y, 0f));
            // Both end rings have a radius of about 0, so the radius is floored at 0.0004 to avoid
            // collapsed rings.
            rayons.Add(Mathf.Max(0.0004f, r));
        }

        Maillage.Reperes(centre, Vector3.forward, out Vector3[] t, out Vector3[] n);
        m.Tube(0, centre, t, n, rayons, rayons, 18, 2f, false, false);
    }

    // L'essence de phéromone de loup : flacon de verre au bouchon de liège, garni d'une
    // cordelette et d'un pendentif-croc. Prefab calqué sur un hydromel (consommable
    // d'effet de statut), vidé de son modèle.
    public static GameObject CreerEssence(ObjectDB db, Transform conteneur)
    {
        // Prefers known meads, then any consumable that already has a consume status effect, so
        // the clone keeps a working consumable setup. It returns null when no candidate exists.
        GameObject modele = new[] { "MeadHealthMinor", "MeadStaminaMinor", "MeadTasty" }
            .Select(db.GetItemPrefab)
            .FirstOrDefault(p => p != null)
            ?? db.m_items.FirstOrDefault(i => i != null
                && i.GetComponent<ItemDrop>() is { } d
                && d.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable
                && d.m_itemData.m_shared.m_consumeStatusEffect != null);
        if (modele == null)
        {
            return null;
        }

        GameObject prefab = UnityEngine.Object.Instantiate(modele, conteneur, false);
        prefab.name = NomEssence;
        prefab.transform.localScale = Vector3.one;
        Outils3D.ViderModeles(prefab);

        // Also returns the four materials, ordered like the mesh parts 0 to 3.
        Mesh mesh = ModeleFiole(db, out Material[] materiaux);

        GameObject modeleItem = Outils3D.Objet("Essence_Modele", mesh, materiaux, prefab.transform);
        var collider = modeleItem.AddComponent<BoxCollider>();
        collider.center = mesh.bounds.center;
        collider.size = mesh.bounds.size + (Vector3.one * 0.01f);

        var drop = prefab.GetComponent<ItemDrop>();
        drop.m_itemData.m_dropPrefab = prefab;
        ItemDrop.ItemData.SharedData infos = drop.m_itemData.m_shared;

        Sprite icone = Outils3D.RendreIcone(modeleItem, new Vector3(0.35f, 0.25f, -1f), NomEssence);
        // CreerEffet runs here, before m_icons is overwritten, so when rendering fails it falls
        // back to the template's first icon. It also reads DureeMinutes and the other settings,
        // which Configurer must already have bound.
        Effet = CreerEffet(icone ?? infos.m_icons.FirstOrDefault());

        infos.m_name = Textes.Jeton("essence_nom");
        infos.m_description = Textes.Jeton("essence_desc");
        infos.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
        infos.m_consumeStatusEffect = Effet;
        // Aucune valeur nutritive : seul l'effet de statut compte.
        infos.m_food = 0f;
        infos.m_foodStamina = 0f;
        infos.m_foodEitr = 0f;
        // Stacks of 10 at 0.5 each.
        infos.m_maxStackSize = 10;
        infos.m_weight = 0.5f;
        infos.m_teleportable = true;
        if (icone != null)
        {
            infos.m_icons = new[] { icone };
        }

        return prefab;
    }

    // Flacon de verre teinté : silhouette à profil de révolution (fond, ventre renflé,
    // col), bouchon de liège, cordelette nouée autour du col et pendentif-croc.
    private static Mesh ModeleFiole(ObjectDB db, out Material[] materiaux)
    {
        var m = new Maillage();
        // Pairs of (height, radius) from base to lip. The base radius is 0.0005 rather than 0 to
        // keep the first ring valid. The belly is widest, 0.029, between heights 0.024 and 0.040.
        // The neck narrows to 0.009 at 0.090, and the lip flares to 0.0115.
        var profil = new (float, float)[]
        {
            (0.000f, 0.0005f), (0.002f, 0.0120f), (0.006f, 0.0200f),
            (0.013f, 0.0260f), (0.024f, 0.0290f), (0.040f, 0.0290f),
            (0.052f, 0.0270f), (0.061f, 0.0210f), (0.068f, 0.0130f),
            (0.073f, 0.0095f), (0.090f, 0.0090f), (0.093f, 0.0115f),
            (0.098f, 0.0115f), (0.100f, 0.0090f),
        };
        Tourner(m, 0, profil, 24);
        // Bouchon de liège, planté dans le col.
        Tourner(m, 1, new (float, float)[]
        {
            (0.090f, 0.0080f), (0.100f, 0.0082f), (0.110f, 0.0092f),
            (0.114f, 0.0086f), (0.1155f, 0.0005f),
        }, 16);

        // Cordelette : anneau autour du col.
        var anneau = new List<Vector3>();
        // 25 points, from i = 0 to 24. The last one repeats the first, which closes the loop. The
        // ring radius of 0.0102 is just outside the neck radius of about 0.009 to 0.0095 at height
        // 0.082, so the cord wraps the glass without sinking into it.
        for (int i = 0; i <= 24; i++)
        {
            float angle = 2 * Mathf.PI * i / 24;
            anneau.Add(new Vector3(Mathf.Cos(angle) * 0.0102f, 0.082f, Mathf.Sin(angle) * 0.0102f));
        }

        Maillage.Reperes(anneau, Vector3.up, out Vector3[] t1, out Vector3[] n1);
        float[] r1 = Enumerable.Repeat(0.0016f, anneau.Count).ToArray();
        m.Tube(2, anneau, t1, n1, r1, r1, 8, 2f, false, false);

        // Brin de la cordelette qui pend le long du flacon.
        var brin = new List<Vector3>
        {
            new Vector3(0f, 0.082f, -0.0105f), new Vector3(0f, 0.075f, -0.018f),
            new Vector3(0f, 0.068f, -0.027f), new Vector3(0f, 0.061f, -0.0355f),
        };
        Maillage.Reperes(brin, Vector3.right, out Vector3[] t2, out Vector3[] n2);
        float[] r2 = Enumerable.Repeat(0.0012f, brin.Count).ToArray();
        m.Tube(2, brin, t2, n2, r2, r2, 6, 2f, true, true);

        // Pendentif-croc : effilé et légèrement recourbé.
        var croc = new List<Vector3>();
        var rayons = new List<float>();
        const int anneaux = 10;
        for (int i = 0; i <= anneaux; i++)
        {
            // Trace: at t = 0 the point is (0, 0.061, −0.037) with radius 0.0048; at t = 1 it is
            // (0, 0.034, −0.044) with radius 0.0004. The t² term bends the tip outward.
            float t = (float)i / anneaux;
            croc.Add(new Vector3(0f, 0.061f - (0.027f * t), -0.037f - (0.007f * t * t)));
            rayons.Add(Mathf.Lerp(0.0048f, 0.0004f, Mathf.Pow(t, 0.9f)));
        }

        Maillage.Reperes(croc, Vector3.right, out Vector3[] t3, out Vector3[] n3);
        m.Tube(3, croc, t3, n3, rayons, rayons, 10, 2f, true, false);

        materiaux = new[]
        {
            Outils3D.Materiau(db, "Essence_Verre", new Color(0.62f, 0.10f, 0.24f), 0.95f, 0.10f),
            Outils3D.Materiau(db, "Essence_Liege", new Color(0.62f, 0.45f, 0.28f), 0.15f, 0f),
            Outils3D.Materiau(db, "Essence_Cordelette", new Color(0.24f, 0.16f, 0.10f), 0.2f, 0f),
            Outils3D.Materiau(db, "Essence_Croc", new Color(0.93f, 0.9f, 0.8f), 0.55f, 0f),
        };

        return m.Creer("Louve_Essence");
    }

    // Silhouette de révolution (rayon radial selon la hauteur) tournée en tube.
    private static void Tourner(Maillage m, int partie, IList<(float hauteur, float rayon)> profil, int cotes)
    {
        // Places every profile point on the vertical axis, then sweeps the rings around it with
        // the profile radii.
        var centre = profil.Select(p => new Vector3(0f, p.hauteur, 0f)).ToList();
        var rayons = profil.Select(p => p.rayon).ToList();
        Maillage.Reperes(centre, Vector3.forward, out Vector3[] t, out Vector3[] n);
        m.Tube(partie, centre, t, n, rayons, rayons, cotes, 2f, false, false);
    }

    private static SE_Louve CreerEffet(Sprite icone)
    {
        SE_Louve effet = ScriptableObject.CreateInstance<SE_Louve>();
        effet.name = NomEffet;

        effet.m_name = Textes.Jeton("effet_nom");
        effet.m_category = "ralvevel_louve";
        effet.m_icon = icone;
        effet.m_tooltip = Textes.Jeton("effet_info");
        // Duration in seconds, with at least one minute: 45 minutes gives 2700 s, and 0 or a
        // negative value gives 60 s.
        effet.m_ttl = Mathf.Max(1f, DureeMinutes.Value) * 60f;

        effet.m_speedModifier = BonusVitesse.Value; // la louve court de bonheur
        effet.m_modifyAttackSkill = Skills.SkillType.All; // toutes les attaques
        // The damage multiplier applies with at least 1, as the BoostDegats setting notes.
        effet.m_damageModifier = Mathf.Max(1f, BoostDegats.Value); // la louve attaque plus fort
        effet.m_runStaminaDrainModifier = -0.5f; // et durablement
        effet.m_jumpStaminaUseModifier = -0.3f;
        effet.m_jumpModifier = new Vector3(0f, 0.25f, 0.25f); // saute un peu plus haut
        effet.m_noiseModifier = -0.3f; // les griffes font moins de bruit

        effet.m_mods = CapacitesLouve.Fourrure(true);

        effet.m_startMessageType = MessageHud.MessageType.Center;
        effet.m_startMessage = Textes.Jeton("effet_debut");
        effet.m_stopMessageType = MessageHud.MessageType.Center;
        effet.m_stopMessage = Textes.Jeton("effet_fin");

        return effet;
    }

    // Recette dans le chaudron : N gouttes = 1 essence.
    public static Recipe CreerRecette(ObjectDB db)
    {
        // m_amount is at least 1, so a setting of 0 still costs one drop.
        var requis = new Piece.Requirement
        {
            m_resItem = Gouttes.GetComponent<ItemDrop>(),
            m_amount = Mathf.Max(1, GouttesParEssence.Value),
            m_recover = true,
        };
        // The station can be null when no cauldron is found. EnregistrerDansZNetScene attaches it
        // later if one turns up.
        return Outils3D.Recette(NomRecetteEssence, Essence, ChaudronHydromel(db), 1, new[] { requis });
    }

    // Le chaudron à hydromel du jeu, sinon le chaudron ordinaire ; null si aucun n'est
    // trouvé parmi les recettes et les prefabs.
    public static CraftingStation ChaudronHydromel(ObjectDB db)
    {
        // The sequence is lazy and is enumerated by each FirstOrDefault below. Stations come from
        // recipes first, then from scene prefabs when ZNetScene exists.
        IEnumerable<CraftingStation> stations = db.m_recipes
            .Select(r => r != null ? r.m_craftingStation : null)
            .Where(s => s != null);
        if (ZNetScene.instance != null)
        {
            stations = stations.Concat(ZNetScene.instance.m_prefabs
                .Where(p => p != null)
                .Select(p => p.GetComponent<CraftingStation>())
                .Where(s => s != null));
        }

        // Matches on the stations' localisation tokens: the mead cauldron wins, the ordinary
        // cauldron is the fallback, and null is returned if neither is found.
        return stations.FirstOrDefault(s => s.m_name == "$piece_meadcauldron")
            ?? stations.FirstOrDefault(s => s.m_name == "$piece_cauldron");
    }

    // Enregistrement dans la scène : gouttes ajoutées aux drops du loup, recette liée au
    // chaudron trouvé.
    public static void EnregistrerDansZNetScene(ZNetScene scene)
    {
        // Without Gouttes there is nothing to add, and the recipe step is skipped as well.
        if (scene == null || Gouttes == null)
        {
            return;
        }

        GameObject loup = scene.GetPrefab("Wolf");
        CharacterDrop drops = loup != null ? loup.GetComponent<CharacterDrop>() : null;
        // The existence check keeps repeated registrations from stacking several drop entries on
        // the wolf.
        if (drops != null && !drops.m_drops.Any(d => d.m_prefab == Gouttes))
        {
            // Example with defaults 1 and 5: the range is 1 to 6, with the upper bound excluded,
            // so 1 to 5 drops. With min 3 and max 2 it becomes 3 to 4, so always 3.
            int quantite = Mathf.Max(1, GouttesMin.Value);
            drops.m_drops.Add(new CharacterDrop.Drop
            {
                m_prefab = Gouttes,
                m_amountMin = quantite,
                m_amountMax = Mathf.Max(quantite, GouttesMax.Value) + 1, // max exclu
                m_chance = Mathf.Clamp01(Chance.Value),
                m_levelMultiplier = false,
                m_onePerPlayer = false,
            });
        }

        // Recette reliée au chaudron trouvé, si elle ne l'est pas déjà.
        if (ObjectDB.instance != null)
        {
            // The search also includes ZNetScene prefabs, so the station found here can differ
            // from the one bound when the recipe was created. The recipe and its repair station
            // move only when they differ.
            Recipe recette = ObjectDB.instance.m_recipes
                .FirstOrDefault(r => r != null && r.name == NomRecetteEssence);
            CraftingStation station = ChaudronHydromel(ObjectDB.instance);
            if (recette != null && station != null && recette.m_craftingStation != station)
            {
                recette.m_craftingStation = station;
                recette.m_repairStation = station;
            }
        }
    }

    /// <summary>
    /// Returns null when c is null or has no state registered in LouveJoueur.Tous.
    /// </summary>
    public static LouveJoueur Etat(Character c) =>
        c != null && LouveJoueur.Tous.TryGetValue(c, out LouveJoueur s) ? s : null;

    public static bool EstLouve(Character c)
    {
        LouveJoueur s = Etat(c);
        return s != null && s.Louve;
    }

    // Message au joueur local (au milieu de l'écran), avec anti-spam.
    public static void Dire(Character c, string message)
    {
        // Only the local player sees messages. Any message within 0.8 s of the last one is
        // dropped, not queued.
        if (c != Player.m_localPlayer || Time.time - dernierMessage < 0.8f)
        {
            return;
        }
        // The timestamp is updated before the attempt, so a message that throws still starts the
        // 0.8 s window.
        dernierMessage = Time.time;
        try
        {
            c.Message(MessageHud.MessageType.Center, message);
        }
        catch
        {
            // Le message est simplement omis.
        }
    }

    // ====================================================================== //
    //  L'attaque de la louve : les crocs reprennent les attaques du loup du jeu
    // ====================================================================== //

    // Les crocs : une copie de l'arme à mains nues dont les coups reprennent les attaques
    // de mêlée du loup du jeu, enchaînées en combo.
    public static ItemDrop Crocs(Player joueur)
    {
        // A failed build returns null without caching, so the next call tries again. A successful
        // one is reused for every player.
        if (crocs != null)
        {
            return crocs;
        }

        GameObject loup = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Wolf") : null;
        Humanoid loupHumanoide = loup != null ? loup.GetComponent<Humanoid>() : null;
        ItemDrop mainsNues = joueur.m_unarmedWeapon;
        // Either piece missing means no fangs. Debut then passes null to DebutLouve.
        if (loupHumanoide == null || mainsNues == null)
        {
            return null;
        }

        // Les attaques du loup : celles de m_defaultItems et de m_randomWeapon qui ont
        // une animation.
        List<ItemDrop> attaques = (loupHumanoide.m_defaultItems ?? new GameObject[0])
            .Concat(loupHumanoide.m_randomWeapon ?? new GameObject[0])
            .Where(g => g != null)
            .Select(g => g.GetComponent<ItemDrop>())
            .Where(d => d != null && d.m_itemData.m_shared.m_attack != null
                && !string.IsNullOrEmpty(d.m_itemData.m_shared.m_attack.m_attackAnimation))
            .Distinct()
            .ToList();
        if (attaques.Count == 0)
        {
            return null;
        }

        foreach (ItemDrop d in attaques)
        {
            Attack a = d.m_itemData.m_shared.m_attack;
            // Logs each wolf attack found, with its animation, type, range, height, angle and
            // origin joint.
            Debug.Log($"[{Hote.Nom}] Attaque de loup : {d.name} anim={a.m_attackAnimation} type={a.m_attackType} portée={a.m_attackRange} hauteur={a.m_attackHeight} angle={a.m_attackAngle} os={a.m_attackOriginJoint}");
        }

        // Tri stable par animation : indépendant de l'ordre des prefabs, donc déterministe.
        attaques = attaques.OrderBy(a => a.m_itemData.m_shared.m_attack.m_attackAnimation, StringComparer.Ordinal).ToList();
        // Looks up an attack by animation name and falls back to the first attack after sorting. A
        // wolf with a single attack therefore gives the same attack for all three steps.
        Attack Anim(string nom) =>
            (attaques.FirstOrDefault(b => b.m_itemData.m_shared.m_attack.m_attackAnimation == nom)
                ?? attaques.First()).m_itemData.m_shared.m_attack;
        Attack mordille = Anim("attack1");
        Attack coupDePatte = Anim("attack2");
        Attack coupFinal = Anim("attack3");

        // Copie de l'arme à mains nues, rebaptisée et réglée pour les crocs.
        GameObject prefab = UnityEngine.Object.Instantiate(mainsNues.gameObject, Hote.Conteneur(), false);
        prefab.name = "LouveCrocs";

        var crocsDrop = prefab.GetComponent<ItemDrop>();
        crocsDrop.m_itemData.m_dropPrefab = prefab;
        ItemDrop.ItemData.SharedData infos = crocsDrop.m_itemData.m_shared;
        infos.m_name = Textes.Jeton("crocs_nom");
        infos.m_skillType = Skills.SkillType.Unarmed;
        // With defaults, the third combo step at ×1.4 gives 49 pierce and 35 slash, before skill
        // and BoostDegats apply.
        infos.m_damages = new HitData.DamageTypes { m_pierce = DegatsPerforants.Value, m_slash = DegatsTranchants.Value };
        // default zeroes the per-level damage, so item quality adds nothing.
        infos.m_damagesPerLevel = default;
        infos.m_attackForce = 45f;
        infos.m_backstabBonus = 3f;
        infos.m_blockPower = 0f;
        infos.m_useDurability = false;
        infos.m_attackStatusEffect = null;
        infos.m_spawnOnHit = null;

        combo = new[]
        {
            Coup(mordille, endurance: 8f, degats: 1f, force: 1f, etourdissement: 1f),
            Coup(coupDePatte, endurance: 8f, degats: 1.1f, force: 1f, etourdissement: 1f),
            Coup(coupFinal, endurance: 12f, degats: 1.4f, force: 1.8f, etourdissement: 1.5f, angle: 100f),
        };
        infos.m_attack = combo[0];
        // The secondary attack, the pounce, reuses the bite: 24 stamina, ×1.5 damage, ×1.5 force,
        // and lower stagger at ×0.6.
        infos.m_secondaryAttack = Coup(mordille, endurance: 24f, degats: 1.5f, force: 1.5f, etourdissement: 0.6f);

        return crocs = crocsDrop;
    }

    private static Attack Coup(Attack modele, float endurance, float degats, float force, float etourdissement, float angle = 0f)
    {
        // Each step is a separate clone, so changing one step leaves the wolf's attack and the
        // other steps as they were.
        Attack coup = modele.Clone();
        coup.m_attackOriginJoint = "";
        coup.m_attackStamina = endurance;
        // Eitr and health costs are zeroed, so attacking only costs stamina.
        coup.m_attackEitr = 0f;
        coup.m_attackHealth = 0f;
        coup.m_damageMultiplier = degats;
        coup.m_forceMultiplier = force;
        coup.m_staggerMultiplier = etourdissement;
        // An angle of 0 means the wolf's own swing angle is kept.
        if (angle > 0f)
        {
            coup.m_attackAngle = angle; // évente la trajectoire
        }

        return coup;
    }

    // Avant une attaque primaire aux crocs, place le coup suivant du combo.
    public static void PreparerAttaque(Player joueur, bool secondaire)
    {
        LouveJoueur etat = Etat(joueur);
        // The secondary attack is fixed in m_secondaryAttack, so only primary attacks rotate.
        if (secondaire || combo == null || crocs == null || etat == null)
        {
            return;
        }

        ItemDrop.ItemData arme = joueur.GetCurrentWeapon();
        // Identifies the fangs by their shared data object. m_attack is rewritten on that shared
        // object just before each primary attack, so the step chosen for this player is the one
        // used.
        if (arme != null && arme.m_shared == crocs.m_itemData.m_shared)
        {
            arme.m_shared.m_attack = combo[etat.PreparerCoup(combo.Length)];
        }
    }

    // La version cuite d'un aliment cru, cherchée dans les conversions des stations de
    // cuisson du jeu, pour que la louve mange cru.
    public static GameObject VersionCuite(ItemDrop.ItemData cru)
    {
        if (cru?.m_dropPrefab == null || ZNetScene.instance == null)
        {
            return null;
        }

        // Built once from every cooking station prefab. Only conversions whose result has food
        // value count, and for a raw item converted at several stations the first one found wins.
        if (versionsCuites == null)
        {
            versionsCuites = new Dictionary<string, GameObject>();
            foreach (GameObject p in ZNetScene.instance.m_prefabs.Where(p => p != null))
            {
                CookingStation station = p.GetComponent<CookingStation>();
                if (station?.m_conversion == null)
                {
                    continue;
                }
                foreach (CookingStation.ItemConversion c in station.m_conversion)
                {
                    if (c?.m_from != null && c.m_to != null && c.m_to.m_itemData.m_shared.m_food > 0f
                        && !versionsCuites.ContainsKey(c.m_from.name))
                    {
                        versionsCuites[c.m_from.name] = c.m_to.gameObject;
                    }
                }
            }
        }

        // Keyed by prefab name, so an item without m_dropPrefab, or with an unknown name, gives
        // null.
        return versionsCuites.TryGetValue(cru.m_dropPrefab.name, out GameObject cuit) ? cuit : null;
    }

    // Le cru avalé tel quel, avec les valeurs nutritives de sa version cuite.
    public static void MangerCru(Player joueur, Inventory inventaire, ItemDrop.ItemData cru, GameObject cuit)
    {
        // Eats a clone of the cooked item's data, so the cooked prefab is not changed.
        ItemDrop.ItemData modele = cuit.GetComponent<ItemDrop>().m_itemData.Clone();
        modele.m_dropPrefab = cuit;
        modele.m_stack = 1;
        // The raw item is removed only after CanEat and EatFood both succeed. A refusal leaves the
        // inventory untouched.
        if (!joueur.CanEat(modele, true) || !joueur.EatFood(modele))
        {
            return;
        }

        inventaire.RemoveOneItem(cru);
        joueur.m_consumeItemEffects.Create(joueur.transform.position, Quaternion.identity, null, 1f, -1, joueur.GetZDOID());
        joueur.GetComponent<ZSyncAnimation>()?.SetTrigger("eat");
        // Reports the raw item's localised name, not the cooked one.
        joueur.Message(MessageHud.MessageType.TopLeft, Textes.T("mange_cru", Localization.instance.Localize(cru.m_shared.m_name)));
    }

    // ====================================================================== //
    //  Transformation : changement d'habit côté local
    // ====================================================================== //

    public static void Debut(Player joueur)
    {
        LouveJoueur etat = Etat(joueur);
        // Only the owning instance switches form.
        if (etat == null || !etat.Proprietaire)
        {
            return;
        }

        if (joueur.IsAttached())
        {
            joueur.AttachStop(); // en selle : on descend, pas grave
        }

        // Closes the inventory window only for the local player, and only while a crafting station
        // is in use.
        if (InventoryGui.instance != null && joueur == Player.m_localPlayer && joueur.GetCurrentCraftingStation() != null)
        {
            InventoryGui.instance.Hide();
        }

        // Hides the weapons in hand before switching. DebutLouve then receives the fangs, or null
        // if Crocs failed.
        joueur.HideHandItems(false, false);
        etat.DebutLouve(Crocs(joueur));
    }

    // Fin (effet expiré ou retrait) : les armes reviennent en main.
    public static void Fin(Player joueur, bool garderTemps, bool rendreArmes = true)
    {
        LouveJoueur etat = Etat(joueur);
        if (etat == null || !etat.Proprietaire)
        {
            return;
        }

        // When garderTemps is true, CleRestant stays in m_customData and the waiting companions
        // are not released, so the remaining time is kept.
        if (!garderTemps)
        {
            joueur.GetComponent<LouvePortee>()?.MettreBasSiAttendue(); // les siens n'attendent plus
        }

        etat.FinLouve();
        if (!garderTemps)
        {
            joueur.m_customData.Remove(CleRestant);
        }

        if (rendreArmes)
        {
            // ShowHandItems is reached through reflection, via AccessTools, with both flags false.
            AccessTools.Method(typeof(Humanoid), "ShowHandItems").Invoke(joueur, new object[] { false, false });
        }
    }

    public static Material[] MateriauxCollier()
    {
        // Returns null while ObjectDB does not exist, and the build is retried on the next call.
        // Once built, a later colour change has no effect.
        if (materiauxCollier != null || ObjectDB.instance == null)
        {
            return materiauxCollier;
        }
        // Le cuir teint de la couleur réglée et l'anneau métallique.
        return materiauxCollier = new[]
        {
            Outils3D.Materiau(ObjectDB.instance, "Louve_Collier", Outils3D.Couleur(CouleurCollierHex.Value, new Color(0.88f, 0.32f, 0.59f)), 0.45f, 0f),
            Outils3D.Materiau(ObjectDB.instance, "Louve_Anneau", Hote.CouleurAnneau, 0.75f, 0.7f),
        };
    }

    // Matériau de la laisse : cuir teint de la couleur réglée.
    public static Material MateriauCorde()
    {
        // Same caching as the collar: null before ObjectDB exists, then fixed at the first colour
        // read.
        if (materiauCorde != null || ObjectDB.instance == null)
        {
            return materiauCorde;
        }
        return materiauCorde = Outils3D.Materiau(ObjectDB.instance, "Louve_Laisse", Outils3D.Couleur(CouleurLaisseHex.Value, new Color(0.17f, 0.11f, 0.09f)), 0.35f, 0f);
    }
}
