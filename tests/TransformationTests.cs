/*
 * Drives the running game through its local player to check the Louve transformation end to end:
 * wolves dropping Gouttes, thirty of them crafting an essence at the mead cauldron, the essence
 * giving the wolf form with its own body and bite, the form ending when its time runs out, the U
 * key pausing and resuming it, and drops lengthening it. Static helpers read the player's
 * inventory, status effect and skill. Boire and Finir frame most tests: Boire adds and uses one
 * essence, and Finir, run in finally, puts the shared player back to a plain human state. Time
 * moves only through Moteur.Avancer and Moteur.Frame, and the remaining-time assertions read
 * Avancer's argument as seconds.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using MelvoLin;
using UnityEngine;
using Xunit;

namespace SheWolf.Tests
{
    /// <summary>
    /// Tests in one xUnit collection never run in parallel, which these need because every test
    /// changes the one global local player.
    /// </summary>
    [Collection("Jeu")]
    public class TransformationTests
    {
        private static Player Joueur => Player.m_localPlayer;
        private static List<string> Messages => MessageHud.instance.m_messages;
        /// <summary>
        /// Drops are matched by their shared item name, not by prefab, so stacks that are split or
        /// merged in the inventory still count.
        /// </summary>
        private static string NomGouttes => Louve.Gouttes.GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
        private static int Gouttes(Player p) => p.GetInventory().CountItems(NomGouttes);
        /// <summary>
        /// Returns null when the player has no Louve effect, and several tests assert exactly that
        /// after the form ends.
        /// </summary>
        internal static StatusEffect Forme(Player p) => p.GetSEMan().GetStatusEffect(Louve.Effet.NameHash());
        /// <summary>
        /// Passing true includes inactive children, so a renderer hidden by deactivation still has
        /// to have forceRenderingOff cleared for this to be true.
        /// </summary>
        private static bool HumainVisible(Player p) => p.GetVisual().GetComponentsInChildren<Renderer>(true).All(r => !r.forceRenderingOff);

        internal static Skills.Skill Competence(Player p)
        {
            // The returned level is discarded; only the lookup below matters, and Single throws
            // unless the list holds exactly one entry of CompetenceLoup.Type.
            p.GetSkillLevel(CompetenceLoup.Type);
            return p.GetSkills().GetSkillList().Single(s => s.m_info.m_skill == CompetenceLoup.Type);
        }

        /// <summary>
        /// Writes the level straight onto the skill entry, with no experience gained and no
        /// level-up message.
        /// </summary>
        internal static void Niveau(Player p, float niveau) { Competence(p).m_level = niveau; }

        /// <summary>Presses a key for one frame.</summary>
        internal static void Touche(KeyCode touche)
        {
            Input.Appuyer(touche);
            Moteur.Frame();
        }

        /// <summary>
        /// U is the key the toggle tests press; each press lasts a single frame.
        /// </summary>
        private static void Presser() => Touche(KeyCode.U);

        /// <summary>Drinks one essence and lets the body change.</summary>
        internal static Player Boire()
        {
            Player p = Joueur;
            // The essence is looked up by its prefab name and added to whatever the inventory
            // already holds.
            ItemDrop.ItemData essence = p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(Louve.NomEssence), 1);
            p.UseItem(null, essence, false);
            // The half second lets the form take hold before the caller asserts on it.
            Moteur.Avancer(0.5f);
            return p;
        }

        /// <summary>Leaves the player human, empty-handed, at level 0 with no saved time.</summary>
        internal static void Finir(Player p)
        {
            // Clearing the move direction keeps movement set earlier from carrying over into the
            // next test.
            p.SetMoveDir(Vector3.zero);
            p.GetSEMan().RemoveStatusEffect(Louve.Effet.NameHash());
            p.GetInventory().m_inventory.Clear();
            p.m_customData.Remove(Louve.CleRestant);
            p.m_customData.Remove(Metamorphose.ClePause);
            Niveau(p, 0f);
            // The one second of play lets the game react to the removed effect, for example
            // restoring the human body, before the next test starts.
            Moteur.Avancer(1f);
        }

        [Fact]
        public void LesLoupsTuesLaissentDesGouttes()
        {
            GameObject prefab = ZNetScene.instance.GetPrefab("Wolf");
            List<int> lachees = new List<int>();
            // Sixty kills make the drop chance measurable; every kill is at the same spot, and
            // each drop is destroyed before the next kill so none is counted twice.
            for (int i = 0; i < 60; i++)
            {
                Character loup = Object.Instantiate(prefab, new Vector3(40f, 0f, 0f), Quaternion.identity).GetComponent<Character>();
                loup.Damage(new HitData { m_damage = { m_slash = 1000f } });
                Assert.True(loup.IsDead());
                foreach (ItemDrop d in Object.FindObjectsOfType<ItemDrop>().Where(d => d.m_itemData.m_shared.m_name == NomGouttes))
                {
                    lachees.Add(d.m_itemData.m_stack);
                    Object.Destroy(d.gameObject);
                }
            }
            foreach (Ragdoll r in Object.FindObjectsOfType<Ragdoll>()) Object.Destroy(r.gameObject);

            // With sixty kills, 15 to 45 drops means a drop rate between 25% and 75%.
            Assert.InRange(lachees.Count, 15, 45);
            Assert.All(lachees, n => Assert.InRange(n, 1, 5));
            // More than one distinct stack size shows the amount is random and not a fixed count.
            Assert.True(lachees.Distinct().Count() > 1);
        }

        [Fact]
        public void TrenteGouttesAuChaudronFontUneEssence()
        {
            Player p = Joueur;
            Recipe recette = ObjectDB.instance.m_recipes.Single(r => r.name == Louve.NomRecetteEssence);
            string essence = recette.m_item.m_itemData.m_shared.m_name;
            InventoryGui gui = InventoryGui.instance;
            // DoCrafting is non-public, so it is called through reflection, with the player as its
            // only argument, for the recipe set in m_selectedRecipe.
            void Fabriquer() => AccessTools.Method(typeof(InventoryGui), "DoCrafting").Invoke(gui, new object[] { p });
            p.SetCraftingStation(ZNetScene.instance.GetPrefab("piece_MeadCauldron").GetComponent<CraftingStation>());
            gui.m_selectedRecipe = recette;
            try
            {
                // Twenty-nine drops are one short: crafting makes nothing and takes nothing.
                p.GetInventory().AddItem(Louve.Gouttes, 29);
                Fabriquer();
                Assert.Equal(0, p.GetInventory().CountItems(essence));
                Assert.Equal(29, Gouttes(p));

                // The thirtieth drop lets the recipe run, and it uses up all thirty drops for one
                // essence.
                p.GetInventory().AddItem(Louve.Gouttes, 1);
                Fabriquer();
                Assert.Equal(1, p.GetInventory().CountItems(essence));
                Assert.Equal(0, Gouttes(p));
            }
            finally
            {
                p.SetCraftingStation(null);
                gui.m_selectedRecipe = null;
                p.GetInventory().m_inventory.Clear();
            }
        }

        [Fact]
        public void LEssenceBueDonneLaFormeDeLaLouve()
        {
            Player p = Boire();
            try
            {
                // 2700 seconds is forty-five minutes of form.
                Assert.Equal(2700f, Forme(p).m_ttl);
                Assert.True(Louve.EstLouve(p));
                Assert.Equal("LouveCrocs", p.m_unarmedWeapon.name);
                // The current weapon shares its data with the unarmed weapon, so the bite is what
                // is used with empty hands.
                Assert.Same(p.m_unarmedWeapon.m_itemData.m_shared, p.GetCurrentWeapon().m_shared);
                Assert.Equal(35f, p.GetCurrentWeapon().m_shared.m_damages.m_pierce);
                Assert.Equal(25f, p.GetCurrentWeapon().m_shared.m_damages.m_slash);
                Assert.True(p.GetComponent<ZNetView>().GetZDO().GetBool("ralvevel_louve"));
                Assert.Contains(Textes.T("effet_debut"), Messages);
            }
            finally
            {
                Finir(p);
            }
            // Checked after Finir: removing the effect must give back the ordinary unarmed weapon.
            Assert.Equal("PlayerUnarmed", p.m_unarmedWeapon.name);
        }

        [Fact]
        public void LaLouvePrendLeCorpsDuLoup()
        {
            Player p = Boire();
            try
            {
                LouveJoueur etat = p.GetComponent<LouveJoueur>();
                Transform visuel = p.transform.Find("LouveVisuel");
                Assert.True(etat.Transforme);
                Assert.NotNull(visuel);
                Assert.Same(etat.Visuel, visuel.gameObject);
                // Every human renderer, inactive ones included, must have rendering forced off
                // while the wolf body shows.
                Assert.DoesNotContain(p.GetVisual().GetComponentsInChildren<Renderer>(true), r => !r.forceRenderingOff);
                Assert.False(p.GetVisual().GetComponent<Animator>().enabled);
                // Traverse reads the player's private m_animator field, which must now point at
                // the wolf body's animator and not the disabled human one.
                Assert.Same(visuel.GetComponent<Animator>(), Traverse.Create(p).Field("m_animator").GetValue<Animator>());
                Transform[] os = visuel.GetComponentsInChildren<Transform>(true);
                Transform collier = os.Single(t => t.name == "Louve_Collier");
                Assert.Equal("Neck", collier.parent.name);
                // The collar hangs from the neck bone but starts inactive.
                Assert.False(collier.gameObject.activeSelf);
                Assert.Equal("Head", os.Single(t => t.name == "Louve_Meche").parent.name);
                // The collar's medal (disks) and the lock's capped strands have a tangent at every vertex.
                foreach (string nom in new[] { "Louve_Collier", "Louve_Meche" })
                    Assert.DoesNotContain(os.Single(t => t.name == nom).GetComponent<MeshFilter>().sharedMesh.tangents,
                        t => new Vector3(t.x, t.y, t.z).sqrMagnitude < 0.5f);
                // The skinned mesh of the wolf body carries the glowing markings through its
                // emission map.
                SkinnedMeshRenderer peau = visuel.GetComponentInChildren<SkinnedMeshRenderer>();
                Assert.NotNull(visuel.GetComponent<MarquesLouve>());
                Assert.Equal("Louve_Marques", peau.material.GetTexture("_EmissionMap").name);
                // Without its data file the three tails keep the game's shape.
                Assert.Same(ZNetScene.instance.GetPrefab("Wolf").GetComponentInChildren<SkinnedMeshRenderer>(true).sharedMesh, peau.sharedMesh);
                Assert.EndsWith("refusé", Silhouette.Bilan(peau, "louve_silhouette_d.bin"));

                // Turning Meche.Active off before a second drink shows the setting is read each
                // time the body is built; it is reset in finally because the setting outlasts this
                // test.
                Meche.Active.Value = false;
                p.GetSEMan().RemoveStatusEffect(Louve.Effet.NameHash());
                Moteur.Avancer(0.5f);
                p = Boire();
                Assert.True(p.GetComponent<LouveJoueur>().Transforme);
                Assert.DoesNotContain(p.GetComponentsInChildren<Transform>(true), t => t.name == "Louve_Meche");
            }
            finally
            {
                Meche.Active.Value = true;
                Finir(p);
            }
        }

        [Fact]
        public void LaFormeSAchevePasseSonTemps()
        {
            Player p = Boire();
            try
            {
                Moteur.Avancer(2f);
                // Remaining time is saved on the player as text: 2700 minus the two and a half
                // seconds that have passed, here 2697.5, so the range is 2696 to 2699.
                Assert.InRange(float.Parse(p.m_customData[Louve.CleRestant]), 2696f, 2699f);

                // Moving the elapsed time to 2698 of 2700 leaves two seconds, so three more
                // seconds must end the form.
                Forme(p).m_time = 2698f;
                Moteur.Avancer(3f);

                Assert.Null(Forme(p));
                Assert.False(Louve.EstLouve(p));
                Assert.Equal("PlayerUnarmed", p.m_unarmedWeapon.name);
                Assert.Null(p.transform.Find("LouveVisuel"));
                Assert.False(p.GetComponent<LouveJoueur>().Transforme);
                Assert.True(HumainVisible(p));
                Assert.True(p.GetVisual().GetComponent<Animator>().enabled);
                Assert.Equal(Textes.T("effet_fin"), Messages.Last());
                // The end of the form also deletes the saved remaining time, so nothing is left to
                // resume.
                Assert.False(p.m_customData.ContainsKey(Louve.CleRestant));
            }
            finally
            {
                Finir(p);
            }
        }

        [Fact]
        public void LaToucheChangeDeFormeAVolonte()
        {
            Player p = Joueur;
            try
            {
                Moteur.Avancer(2f);
                // At level 0 the key refuses, and the message names level 25 as the one needed.
                Presser();
                Assert.Equal(Textes.T("meta_niveau", 25), Messages.Last());

                Niveau(p, 25f);
                Boire();
                Moteur.Avancer(2f);
                Presser();
                Assert.Null(Forme(p));
                Assert.True(Metamorphose.EnPause(p));
                // About 2697.5 seconds are left, which is 44.96 minutes, and the message shows 44:
                // whole minutes, rounded down.
                Assert.Equal(Textes.T("meta_humaine", Textes.T("meta_minutes", 44)), Messages.Last());
                float reste = float.Parse(p.m_customData[Louve.CleRestant]);

                Moteur.Avancer(2f);
                Presser();
                // Two seconds pass while paused, but the resumed form has lost at most one second
                // from the saved value, so paused time is not spent.
                Assert.InRange(Forme(p).GetRemaningTime(), reste - 1f, reste);
                Moteur.Avancer(0.5f);
                // This press comes half a second after the last one, and the form stays, unlike
                // after the presses two seconds apart.
                Presser();
                Assert.NotNull(Forme(p));

                // With no time left, one drop buys a minute; with none, nothing.
                Moteur.Avancer(2f);
                Presser();
                // Deleting the saved time after going human again leaves the form nothing to
                // resume from.
                p.m_customData.Remove(Louve.CleRestant);
                p.GetInventory().AddItem(Louve.Gouttes, 1);
                Moteur.Avancer(2f);
                Presser();
                // With no time saved, one drop is used up and gives a form of about sixty seconds.
                Assert.InRange(Forme(p).GetRemaningTime(), 59f, 60f);
                Assert.Equal(0, Gouttes(p));
                Moteur.Avancer(2f);
                Presser();
                p.m_customData.Remove(Louve.CleRestant);
                Moteur.Avancer(2f);
                Presser();
                Assert.Null(Forme(p));
                // With no saved time and no drops, pressing gives no form, only this message.
                Assert.Equal(Textes.T("meta_aucune_goutte"), Messages.Last());
            }
            finally
            {
                Finir(p);
            }
        }

        [Fact]
        public void LesGouttesProlongentLaForme()
        {
            Player p = Joueur;
            Niveau(p, 25f);
            Boire();
            try
            {
                p.GetInventory().AddItem(Louve.Gouttes, 4);
                Moteur.Avancer(1f);
                // 2698.5 of 2700 leaves one and a half seconds; the next second brings the form
                // near its end, where one of the four drops is used.
                Forme(p).m_time = 2698.5f;
                Moteur.Avancer(1f);
                Assert.Equal(3, Gouttes(p));
                // One drop adds about sixty seconds to the half second that was left, and the
                // message reports the three drops still in the inventory.
                Assert.InRange(Forme(p).GetRemaningTime(), 59f, 61f);
                Assert.Equal(Textes.T("meta_dernieres", 3), Messages.Last());

                p.GetInventory().m_inventory.Clear();
                // With the inventory empty, nothing can lengthen the form this time, so it runs
                // out within three seconds and a different message explains why.
                Forme(p).m_time = 2698.5f;
                Moteur.Avancer(3f);
                Assert.Null(Forme(p));
                Assert.False(p.GetComponent<LouveJoueur>().Transforme);
                Assert.Equal(Textes.T("meta_fin_gouttes"), Messages.Last());
            }
            finally
            {
                Finir(p);
            }
        }
    }
}
