/*
 * Starts the plugin in fresh game folders and checks the visible results: the start-up message,
 * the settings file and its keys, staying inactive when a MelvoLin.dll sits among the plugins, and
 * migrating settings written at version 0. ContenuTests then checks what registration leaves in
 * the game's databases: the new items, the recipe, the status effects and the Wolf drop. It also
 * checks that registering again adds nothing and that a near-empty ObjectDB gets nothing. Both
 * classes share the "Jeu" collection, so xUnit runs them one after another on the same game state.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using MelvoLin;
using UnityEngine;
using Xunit;

namespace SheWolf.Tests
{
    [Collection("Jeu")]
    public class DemarrageTests
    {
        /// <summary>
        /// Path of the plugin's settings file inside a test folder, named after the plugin GUID.
        /// </summary>
        private static string Fichier(string dossier) => Path.Combine(dossier, "config", SheWolfPlugin.PluginGUID + ".cfg");

        /// <summary>
        /// Each test passes its own folder name, so every start reads and writes its own config and
        /// no test sees another's settings.
        /// </summary>
        private static string Neuf(string nom)
        {
            string dossier = Path.Combine(Jeu.Dossier, nom);
            Directory.CreateDirectory(Path.Combine(dossier, "config"));
            return dossier;
        }

        [Fact]
        public void LeDemarrageChargeLePluginEtEcritSesReglages()
        {
            string dossier = Neuf("depart");
            string sortie = Jeu.Exemple(dossier);

            Assert.Contains("She Wolf v0.5.0 chargé", sortie);
            string reglages = File.ReadAllText(Fichier(dossier));
            Assert.Contains("[Louve]", reglages);
            foreach (string cle in new[] { "DureeMinutes", "GouttesParEssence", "BoostDegats", "ToucheArbre", "InterfaceLouve", "ToucheHurlement", "VersionReglages" })
            {
                // The leading newline makes each key match only at the start of a line, not inside
                // another key or a comment.
                Assert.Contains("\n" + cle + " = ", reglages);
            }
            Assert.Contains("## Drops needed for one essence (mead cauldron).", reglages);
        }

        [Fact]
        public void UnMelvoLinInstalleLaisseLePluginInactif()
        {
            string dossier = Neuf("inactif");
            // The DLL is empty and one folder down, so only the presence of a file with that name
            // under plugins is needed to keep the plugin inactive.
            Directory.CreateDirectory(Path.Combine(dossier, "plugins", "autre"));
            File.WriteAllText(Path.Combine(dossier, "plugins", "autre", "MelvoLin.dll"), "");

            string sortie = Jeu.Exemple(dossier);

            Assert.Contains("reste inactif", sortie);
            Assert.DoesNotContain("chargé", sortie);
            // Staying inactive also means no settings file is written.
            Assert.False(File.Exists(Fichier(dossier)));
        }

        [Fact]
        public void LesAnciensReglagesMigrentEtLeChoixDuJoueurReste()
        {
            string ancien = Neuf("ancien");
            // This version-0 file holds 50, K and 1.5, which the start replaces with 30, F4 and
            // 1.2 while raising VersionReglages to 3.
            File.WriteAllText(Fichier(ancien), "[Louve]\nGouttesParEssence = 50\nToucheArbre = K\nBoostDegats = 1.5\nVersionReglages = 0\n");
            string choisi = Neuf("choisi");
            // This file keeps 40 after the migration, so only the listed values are rewritten and
            // any other choice stays as it is.
            File.WriteAllText(Fichier(choisi), "[Louve]\nGouttesParEssence = 40\nVersionReglages = 0\n");

            Jeu.Exemple(ancien);
            Jeu.Exemple(choisi);

            string migre = File.ReadAllText(Fichier(ancien));
            Assert.Contains("\nGouttesParEssence = 30", migre);
            Assert.Contains("\nToucheArbre = F4", migre);
            Assert.Contains("\nBoostDegats = 1.2", migre);
            Assert.Contains("\nVersionReglages = 3", migre);
            Assert.Contains("\nGouttesParEssence = 40", File.ReadAllText(Fichier(choisi)));
        }
    }

    [Collection("Jeu")]
    public class ContenuTests
    {
        [Fact]
        public void LesObjetsLaRecetteEtLesEffetsSontEnregistres()
        {
            ObjectDB db = ObjectDB.instance;
            GameObject gouttes = db.GetItemPrefab("LouvePheromoneGouttes");
            GameObject essence = db.GetItemPrefab("LouvePheromoneEssence");

            Assert.NotNull(gouttes);
            Assert.NotNull(essence);
            // Each item must be the same prefab object in ObjectDB and ZNetScene, not two separate
            // copies.
            Assert.Same(gouttes, ZNetScene.instance.GetPrefab("LouvePheromoneGouttes"));
            Assert.Same(essence, ZNetScene.instance.GetPrefab("LouvePheromoneEssence"));
            // The game's own Resin and mead keep their names and data.
            ItemDrop.ItemData.SharedData resine = db.GetItemPrefab("Resin").GetComponent<ItemDrop>().m_itemData.m_shared;
            ItemDrop.ItemData.SharedData hydromel = db.GetItemPrefab("MeadHealthMinor").GetComponent<ItemDrop>().m_itemData.m_shared;
            Assert.Equal("$item_resin", resine.m_name);
            Assert.Equal(50, resine.m_maxStackSize);
            Assert.Equal("$item_mead_hp_minor", hydromel.m_name);
            Assert.Equal("Potion_health_minor", hydromel.m_consumeStatusEffect.name);
            // The drops must not share Resin's SharedData instance, or a change to one would also
            // change the other.
            Assert.NotSame(resine, gouttes.GetComponent<ItemDrop>().m_itemData.m_shared);

            Recipe recette = db.m_recipes.Single(r => r.name == "Recipe_LouvePheromoneEssence");
            Assert.Equal("$piece_meadcauldron", recette.m_craftingStation.m_name);
            Assert.Equal("LouvePheromoneGouttes", recette.m_resources.Single().m_resItem.name);
            // A single ingredient of 30 drops, the same value the migration writes for
            // GouttesParEssence.
            Assert.Equal(30, recette.m_resources.Single().m_amount);
            Assert.Contains(db.m_StatusEffects, s => s.name == "SE_RalvevelLouve");
            Assert.Contains(db.m_StatusEffects, s => s.name == "SE_RalvevelLouvePortee");

            CharacterDrop.Drop drop = ZNetScene.instance.GetPrefab("Wolf").GetComponent<CharacterDrop>().m_drops
                .Single(d => d.m_prefab == gouttes);
            Assert.Equal(0.5f, drop.m_chance);
            Assert.Equal(1, drop.m_amountMin);
            Assert.Equal(6, drop.m_amountMax);
        }

        [Fact]
        public void UnNouvelEnregistrementNeDoubleRien()
        {
            ObjectDB db = ObjectDB.instance;
            int objets = db.m_items.Count, recettes = db.m_recipes.Count, effets = db.m_StatusEffects.Count;

            // CopyOtherDB and the private Awake methods, called through reflection, run
            // registration again on databases that are already filled.
            db.CopyOtherDB(db);
            AccessTools.Method(typeof(ObjectDB), "Awake").Invoke(db, null);
            AccessTools.Method(typeof(ZNetScene), "Awake").Invoke(ZNetScene.instance, null);

            Assert.Equal(objets, db.m_items.Count);
            Assert.Equal(recettes, db.m_recipes.Count);
            Assert.Equal(effets, db.m_StatusEffects.Count);
            // After these repeated passes the Wolf still has exactly one entry for the drops.
            Assert.Single(ZNetScene.instance.GetPrefab("Wolf").GetComponent<CharacterDrop>().m_drops, d => d.m_prefab == Louve.Gouttes);
        }

        [Fact]
        public void UneBaseSansMarteauNeRecoitRien()
        {
            ObjectDB jeu = ObjectDB.instance;
            GameObject go = new GameObject("ObjectDB_vide");
            // The object stays inactive while the component is added, so Awake does not run until
            // m_items holds Resin and SetActive(true) is called.
            go.SetActive(false);
            ObjectDB vide = go.AddComponent<ObjectDB>();
            vide.m_items.Add(jeu.GetItemPrefab("Resin"));
            try
            {
                go.SetActive(true);
                Assert.Single(vide.m_items);
                Assert.Empty(vide.m_recipes);
                Assert.Empty(vide.m_StatusEffects);
            }
            finally
            {
                // ObjectDB.instance is set back to the game's database, so the tests that follow
                // use it and not the throwaway one.
                ObjectDB.instance = jeu;
                Object.Destroy(go);
            }
        }
    }
}
