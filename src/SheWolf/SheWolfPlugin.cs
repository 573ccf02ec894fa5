/*
 * Registers the she-wolf content with the game unless a MelvoLin.dll is present. Awake configures
 * each MelvoLin module from the BepInEx config, adds the ArbreLouve component and applies Harmony
 * patches. The patches at the end run the registration after ObjectDB.Awake, ObjectDB.CopyOtherDB
 * and ZNetScene.Awake. ObjectDB registration builds the drops and essence prefabs once and adds
 * them, the essence recipe and two status effects. It then refreshes ObjectDB's registers and
 * registers the prefabs with the current ZNetScene. Additions here check for an existing entry
 * first, so repeated events don't duplicate items, recipes, effects or scene prefabs.
 */
using BepInEx;
using HarmonyLib;
using MelvoLin;
using UnityEngine;

namespace SheWolf
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    public class SheWolfPlugin : BaseUnityPlugin
    {
        public const string PluginGUID = "com.Obmevan.shewolf";
        public const string PluginName = "She Wolf";
        public const string PluginVersion = "0.5.0";

        /// <summary>
        /// Created on first use by Conteneur and shared by every prefab built through it.
        /// </summary>
        private static GameObject conteneurPrefabs;

        private void Awake()
        {
            // Any copy of MelvoLin.dll anywhere under the plugin folder keeps this
            // plugin inactive, so the same content is never registered twice.
            if (System.IO.Directory.GetFiles(Paths.PluginPath,
                                             "MelvoLin.dll",
                                             System.IO.SearchOption.AllDirectories).Length > 0)
            {
                Logger.LogWarning(PluginName + " v" + PluginVersion + " reste inactif : MelvoLin est installé et contient déjà la louve.");
                // Returning here also skips PatchAll, so none of the registration patches below
                // ever run.
                return;
            }

            // Each module binds its settings before PatchAll, so patched methods run only after
            // configuration.
            MelvoLin.Louve.Configurer(Config);
            MelvoLin.Portee.Configurer(Config);
            MelvoLin.Marques.Configurer(Config);
            MelvoLin.Silhouette.Configurer(Config);
            MelvoLin.Meche.Configurer(Config);
            MelvoLin.CompetenceLoup.Configurer(Config);
            MelvoLin.ArbreLouve.Configurer(Config);
            MelvoLin.CapacitesLouve.Configurer(Config);
            gameObject.AddComponent<MelvoLin.ArbreLouve>();
            MelvoLin.LouveHud.Configurer(Config);
            MelvoLin.Hurlement.Configurer(Config);

            new Harmony(PluginGUID).PatchAll();
            Logger.LogInfo(PluginName + " v" + PluginVersion + " chargé : phéromones de louve, essence et transformation en louve.");
        }

        public static Transform Conteneur()
        {
            // The container is kept inactive, so prefabs parented under it stay inactive in the
            // scene. DontDestroyOnLoad keeps it across scene loads.
            if (conteneurPrefabs == null)
            {
                conteneurPrefabs = new GameObject(PluginName + "_Prefabs");
                conteneurPrefabs.SetActive(false);
                Object.DontDestroyOnLoad(conteneurPrefabs);
            }
            return conteneurPrefabs.transform;
        }

        public static void EnregistrerDansObjectDB(ObjectDB db)
        {
            // Skips a null or empty ObjectDB, or one without the Hammer prefab. A later Awake or
            // CopyOtherDB call gets another chance.
            if (db == null || db.m_items.Count == 0 || db.GetItemPrefab("Hammer") == null)
            {
                return;
            }

            if (Louve.Gouttes == null)
            {
                Louve.Gouttes = Creer("gouttes de phéromones", () => Louve.CreerGouttes(db, Conteneur()));
            }
            // The essence is built only after the drops exist. A failure in either is remembered
            // by Creer, so that prefab stays null from then on.
            if (Louve.Gouttes != null && Louve.Essence == null)
            {
                Louve.Essence = Creer("essence de phéromones", () => Louve.CreerEssence(db, Conteneur()));
            }
            // A null recipe name makes Ajouter add only the item, so the drops get no recipe.
            Ajouter(db, Louve.Gouttes, null, null);
            Ajouter(db, Louve.Essence, Louve.NomRecetteEssence, () => Louve.CreerRecette(db));
            if (Louve.Effet != null && !db.m_StatusEffects.Contains(Louve.Effet))
            {
                db.m_StatusEffects.Add(Louve.Effet);
            }
            if (Portee.Effet == null)
            {
                Portee.Effet = Portee.CreerEffet();
            }
            if (!db.m_StatusEffects.Contains(Portee.Effet))
            {
                db.m_StatusEffects.Add(Portee.Effet);
            }
            // Called by reflection after all additions so that ObjectDB's lookups include the new
            // items and effects.
            AccessTools.Method(typeof(ObjectDB), "UpdateRegisters").Invoke(db, null);
            // Covers a scene that woke before the prefabs existed, when its own registration found
            // them null.
            EnregistrerDansZNetScene(ZNetScene.instance);
        }

        public static void EnregistrerDansZNetScene(ZNetScene scene)
        {
            if (scene == null)
            {
                return;
            }
            // The private dictionary is keyed by the stable hash of the prefab name. Assigning by
            // key replaces any entry for the same name instead of adding a second one.
            System.Collections.Generic.Dictionary<int, GameObject> namedPrefabs =
                AccessTools.FieldRefAccess<ZNetScene,
                    System.Collections.Generic.Dictionary<int, GameObject>>("m_namedPrefabs")(scene);
            foreach (GameObject prefab in new[] { Louve.Gouttes, Louve.Essence })
            {
                if (prefab == null)
                {
                    continue;
                }
                if (!scene.m_prefabs.Contains(prefab))
                {
                    scene.m_prefabs.Add(prefab);
                }
                namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
            }
            Louve.EnregistrerDansZNetScene(scene);
        }

        /// <summary>
        /// Holds labels of creations that threw or returned null. Because it is static, those are
        /// never retried in this process.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> Echecs =
            new System.Collections.Generic.HashSet<string>();

        private static GameObject Creer(string quoi, System.Func<GameObject> fabrique)
        {
            if (Echecs.Contains(quoi))
            {
                return null;
            }
            try
            {
                GameObject prefab = fabrique();
                if (prefab == null)
                {
                    Echecs.Add(quoi);
                }
                else
                {
                    // Only a prefab that was actually built gets its pickup layer set.
                    Outils3D.CalqueRamassage(prefab);
                }
                return prefab;
            }
            catch (System.Exception e)
            {
                // The error is logged once. Later calls return null early at the Echecs check,
                // without logging again.
                Echecs.Add(quoi);
                Debug.LogError("[" + PluginName + "] Création de l'objet « " + quoi + " » impossible : " + e);
                return null;
            }
        }

        private static void Ajouter(ObjectDB db, GameObject prefab, string nomRecette, System.Func<Recipe> recette)
        {
            if (prefab == null)
            {
                return;
            }
            if (!db.m_items.Contains(prefab))
            {
                db.m_items.Add(prefab);
            }
            // The recipe factory runs only when no recipe with that name exists, so a rebuilt
            // ObjectDB receives it once.
            if (nomRecette != null && !db.m_recipes.Exists(r => r != null && r.name == nomRecette))
            {
                db.m_recipes.Add(recette());
            }
        }
    }

    /// <summary>
    /// Awake and CopyOtherDB both lead to the same registration, which checks before adding, so
    /// running it after both is harmless.
    /// </summary>
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    public static class SheWolf_ObjectDB_Awake_Patch
    {
        public static void Postfix(ObjectDB __instance)
        {
            SheWolfPlugin.EnregistrerDansObjectDB(__instance);
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    public static class SheWolf_ObjectDB_CopyOtherDB_Patch
    {
        public static void Postfix(ObjectDB __instance)
        {
            SheWolfPlugin.EnregistrerDansObjectDB(__instance);
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    public static class SheWolf_ZNetScene_Awake_Patch
    {
        public static void Postfix(ZNetScene __instance)
        {
            SheWolfPlugin.EnregistrerDansZNetScene(__instance);
        }
    }
}
