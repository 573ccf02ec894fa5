/*
 * Tests the she-wolf skill, the skill-tree window and the numbered powers inside the running game,
 * reading each result back from live state. Each test sets the local player's level and progress
 * directly through Niveau, spawns wolves with Loup and strikes them with hits built by Coup, then
 * moves time forward with Moteur so gains, cooldowns and effects can be measured. Settings such as
 * the cooldown factor and FacteurXp are changed for one test and put back in its finally block.
 * That block also runs Nettoyer and TransformationTests.Finir, because every test works on the
 * same scene and player.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using MelvoLin;
using TMPro;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace SheWolf.Tests
{
    /// <summary>
    /// The Jeu collection stops xUnit from running these tests in parallel with the other classes
    /// in it. This matters because all of them change the same player and world.
    /// </summary>
    [Collection("Jeu")]
    public class CompetenceArbreTests
    {
        private static Player Joueur => Player.m_localPlayer;
        private static List<string> Messages => MessageHud.instance.m_messages;

        /// <summary>
        /// Bind hands back the existing entry when the section and key are already bound, so this
        /// reaches the plugin's live cooldown factor. Tests set it to 0.01, which turns a 300 s
        /// wait into 3 s.
        /// </summary>
        internal static ConfigEntry<float> Recharge => Object.FindAnyObjectByType<SheWolfPlugin>().Config.Bind("Louve", "FacteurRechargePouvoirs", 1f, "");

        /// <summary>
        /// Writes the level and the progress toward the next level straight into the skill record,
        /// bypassing the game's raise path. The accumulator defaults to zero so earlier progress
        /// cannot leak into the next gain measurement.
        /// </summary>
        private static void Niveau(Player p, float niveau, float accumulateur = 0f)
        {
            TransformationTests.Competence(p).m_level = niveau;
            TransformationTests.Competence(p).m_accumulator = accumulateur;
        }

        /// <summary>A wolf at a place near the player.</summary>
        private static Character Loup(float x, float z, int niveau = 1)
        {
            // The offset is in world axes from the player's position: x to the side, z ahead while
            // she faces the identity rotation.
            Character loup = Object.Instantiate(ZNetScene.instance.GetPrefab("Wolf"), Joueur.transform.position + new Vector3(x, 0f, z), Quaternion.identity).GetComponent<Character>();
            loup.SetLevel(niveau);
            return loup;
        }

        private static HitData Coup(Character de, float degats)
        {
            // Only slash damage is set, so the hit's total equals degats before any trait changes
            // it. SetAttacker is what lets kills and experience be credited to a player.
            HitData coup = new HitData { m_damage = { m_slash = degats } };
            coup.SetAttacker(de);
            return coup;
        }

        /// <summary>Removes the creatures, bodies and drops a test left.</summary>
        internal static void Nettoyer()
        {
            // Players are skipped so the local player and any second test player survive the
            // cleanup.
            foreach (Character c in Character.GetAllCharacters().Where(c => !c.IsPlayer())) Object.Destroy(c.gameObject);
            foreach (Ragdoll r in Object.FindObjectsOfType<Ragdoll>()) Object.Destroy(r.gameObject);
            foreach (ItemDrop d in Object.FindObjectsOfType<ItemDrop>()) Object.Destroy(d.gameObject);
        }

        /// <summary>
        /// Reads the private racine field of the one ArbreLouve in the scene. This works while the
        /// window is hidden too, which the closing checks rely on.
        /// </summary>
        private static Transform Fenetre() => Traverse.Create(Object.FindAnyObjectByType<ArbreLouve>()).Field("racine").GetValue<RectTransform>();
        /// <summary>
        /// Includes inactive labels. Single throws if no label, or more than one, carries that
        /// name.
        /// </summary>
        private static string Texte(string nom) => Fenetre().GetComponentsInChildren<TextMeshProUGUI>(true).Single(t => t.name == nom).text;
        /// <summary>
        /// Calls the pointer-enter handler of the zone named Zone plus the level, the same path a
        /// mouse hover takes, so the detail labels switch to that milestone.
        /// </summary>
        private static void Survoler(int niveau) => Fenetre().GetComponentsInChildren<ZoneArbre>(true).Single(z => z.name == "Zone" + niveau).OnPointerEnter(null);

        [Fact]
        public void LaLouveGagneLaCompetenceLoup()
        {
            // The current player is replaced by one spawned from a profile whose skill entry reads
            // level 12 with accumulator 3, so the test checks that a saved skill is loaded. Any
            // previous entry is kept in avant for the finally block.
            Player ancienne = Joueur;
            Dictionary<Skills.SkillType, (float, float)> profil = Game.instance.m_profile.m_skills;
            bool avait = profil.TryGetValue(CompetenceLoup.Type, out (float, float) avant);
            profil[CompetenceLoup.Type] = (12f, 3f);
            Player p = Game.instance.SpawnPlayer(Vector3.zero);
            Object.Destroy(ancienne.gameObject);
            Player autre = null;
            try
            {
                Assert.Equal("LouveHud_hud_logo", p.GetSkills().m_skills.Single(d => d.m_skill == CompetenceLoup.Type).m_icon.name);
                Assert.Equal(12f, p.GetSkillLevel(CompetenceLoup.Type));
                Assert.Equal(3f, TransformationTests.Competence(p).m_accumulator);

                // A human earns nothing; a new she-wolf starts at level 1.
                Niveau(p, 0f);
                // At level 0 she has not transformed yet, so even a kill by the human leaves the
                // accumulator at 0.
                Loup(0f, 3f).Damage(Coup(p, 1000f));
                Assert.Equal(0f, TransformationTests.Competence(p).m_accumulator);
                TransformationTests.Boire();
                Assert.Equal(1f, p.GetSkillLevel(CompetenceLoup.Type));
                // The level is also published on the player's ZDO under louve_niveau, where other
                // clients read it.
                Assert.Equal(1, p.GetComponent<ZNetView>().GetZDO().GetInt("louve_niveau"));

                Niveau(p, 50f);
                // One frame lets the level set by Niveau reach the networked value; before it the
                // ZDO still holds 1.
                Moteur.Frame();
                Assert.Equal(50, p.GetComponent<ZNetView>().GetZDO().GetInt("louve_niveau"));
                // Gain returns only the accumulator change caused by one action, so each check
                // ignores whatever progress came before.
                float Gain(Action faire)
                {
                    float avant = TransformationTests.Competence(p).m_accumulator;
                    faire();
                    return TransformationTests.Competence(p).m_accumulator - avant;
                }
                Character loup = Loup(0f, 3f, 3);
                // At level 50, a 5-damage hit on a level-3 wolf earns 0.375, and the later cases
                // are multiples of that unit. Killing the same wolf with 1000 damage earns 28
                // units.
                Assert.Equal(0.375f, Gain(() => loup.Damage(Coup(p, 5f))), 3);
                Assert.Equal(28 * 0.375f, Gain(() => loup.Damage(Coup(p, 1000f))), 3);
                Character boss = Loup(0f, 3f);
                boss.m_boss = true;
                // A boss kill earns 201 units. Doubling FacteurXp then doubles a 5-damage hit to
                // 0.75.
                Assert.Equal(201 * 0.375f, Gain(() => boss.Damage(Coup(p, 1000f))), 3);
                CompetenceLoup.FacteurXp.Value = 2f;
                Assert.Equal(0.75f, Gain(() => Loup(0f, 3f).Damage(Coup(p, 5f))), 3);
                // The factor is reset right away, and again in finally, so a failed assertion
                // cannot leave it doubled.
                CompetenceLoup.FacteurXp.Value = 1f;

                // Ten seconds and twelve metres are a point each; a howl is four, once a minute.
                Assert.Equal(6 * 0.375f, Gain(() => Moteur.Avancer(60f)), 3);
                // Two 12 m steps, each followed by a frame, cover 24 m. The accepted range of 0.74
                // to 1.13 is roughly two to three points at 0.375 each.
                Assert.InRange(Gain(() => { p.transform.position += new Vector3(12f, 0f, 0f); Moteur.Frame(); p.transform.position += new Vector3(12f, 0f, 0f); Moteur.Frame(); }), 0.74f, 1.13f);
                LouveJoueur etat = Louve.Etat(p);
                // The first howl succeeds and earns four units. Eight seconds later Hurler still
                // returns true but earns nothing.
                Assert.Equal(4 * 0.375f, Gain(() => Assert.True(etat.Hurler())), 3);
                Moteur.Avancer(8f);
                Assert.Equal(0f, Gain(() => Assert.True(etat.Hurler())));

                autre = HurlementLaisseTests.Autre("Autre", Vector3.zero);
                // The second player's level exists only on its ZDO. NiveauDe reads it from there,
                // as it would for a remote player.
                autre.GetComponent<ZNetView>().GetZDO().Set("louve_niveau", 70);
                // Another player's kill earns nothing.
                Assert.Equal(0f, Gain(() => Loup(0f, 3f).Damage(Coup(autre, 1000f))));
                Assert.Equal(70, CompetenceLoup.NiveauDe(autre));
            }
            finally
            {
                CompetenceLoup.FacteurXp.Value = 1f;
                // Puts the profile back the way it was, removing the skill entry if there was none
                // before.
                if (avait) profil[CompetenceLoup.Type] = avant; else profil.Remove(CompetenceLoup.Type);
                if (autre != null) Object.Destroy(autre.gameObject);
                Nettoyer();
                TransformationTests.Finir(p);
            }
        }

        [Fact]
        public void LaToucheOuvreEtFermeLArbre()
        {
            Player p = Joueur;
            void F4() => TransformationTests.Touche(ArbreLouve.Touche.Value);
            // Each entry opens or closes one interface that should swallow the tree key: console,
            // chat focus, text input, map typing, inventory, menu.
            Action<bool>[] portes =
            {
                v => global::Console.Visible = v, v => Chat.instance.m_focus = v, v => TextInput.Visible = v,
                v => Minimap.Saisie = v, v => { if (v) InventoryGui.instance.Show(); else InventoryGui.instance.Hide(); }, v => Menu.Visible = v,
            };
            try
            {
                // For each interface, the key is pressed while it is open, and the interface is
                // closed before the check. The tree must therefore have refused to open, not been
                // shut by the interface.
                foreach (Action<bool> porte in portes)
                {
                    porte(true);
                    F4();
                    porte(false);
                    Assert.False(ArbreLouve.Ouvert);
                }
                // None of those refused presses may leave the store-visible flag set.
                Assert.False(StoreGui.IsVisible());

                F4();
                Assert.True(ArbreLouve.Ouvert);
                Assert.Equal("LouveArbre", Fenetre().name);
                // While the tree is open it reports itself through StoreGui.IsVisible, so the game
                // treats it like an open menu.
                Assert.True(StoreGui.IsVisible());
                F4();
                Assert.False(ArbreLouve.Ouvert);
                Assert.False(Fenetre().gameObject.activeSelf);
                // After closing, StoreGui.IsVisible stays true for that frame and the next, and
                // turns false only on the second frame.
                Assert.True(StoreGui.IsVisible());
                Moteur.Frame();
                Assert.True(StoreGui.IsVisible());
                Moteur.Frame();
                Assert.False(StoreGui.IsVisible());

                // While it is open the game takes no keys: her howl waits.
                TransformationTests.Boire();
                F4();
                TransformationTests.Touche(Hurlement.Touche.Value);
                // The null-conditional covers the case where the LouveVoix child was never
                // created. The following F4 closes the tree again.
                Assert.False(p.transform.Find("LouveVoix")?.GetComponent<AudioSource>().isPlaying ?? false);
                F4();

                F4();
                // Escape closes the tree as well.
                TransformationTests.Touche(KeyCode.Escape);
                Assert.False(ArbreLouve.Ouvert);

                F4();
                // Fatal damage with the tree open must close it and hide the window by the next
                // frame.
                p.Damage(new HitData { m_damage = { m_blunt = 1000f } });
                Moteur.Frame();
                Assert.False(ArbreLouve.Ouvert);
                Assert.False(Fenetre().gameObject.activeSelf);
            }
            finally
            {
                foreach (Action<bool> porte in portes) porte(false);
                // If the blow killed the player, a new one is spawned and given half a second so
                // Finir runs on a live player.
                if (p.IsDead())
                {
                    p = Game.instance.SpawnPlayer(Vector3.zero);
                    Moteur.Avancer(0.5f);
                }
                Nettoyer();
                TransformationTests.Finir(p);
            }
        }

        [Fact]
        public void LArbreMontreLaProgressionEtLesJalons()
        {
            Player p = Joueur;
            // The accumulator is 62 % of (48^1.5 × 0.5 + 0.5), about 103.4, and the Vers label is
            // expected to read 48 and 62. So that expression is taken as the cost of reaching
            // level 48.
            Niveau(p, 47f, (Mathf.Pow(48f, 1.5f) * 0.5f + 0.5f) * 0.62f);
            // Three drops in the inventory must show as 3 in the Gouttes label.
            p.GetInventory().AddItem(Louve.Gouttes, 3);
            Recharge.Value = 0.01f;
            try
            {
                TransformationTests.Touche(ArbreLouve.Touche.Value);
                Assert.Equal("47", Texte("Niveau"));
                Assert.Equal(Textes.T("arbre_vers", 48, 62), Texte("Vers"));
                Assert.Equal(Textes.T("arbre_gouttes", 3, 3), Texte("Gouttes"));
                UnityEngine.UI.Image[] chevrons = Fenetre().Find("Fenetre/CadranNiveau").GetComponentsInChildren<UnityEngine.UI.Image>().Where(i => i.name.StartsWith("Chevron")).ToArray();
                // Chevrons are compared with the first chevron's colour; at level 47, nineteen of
                // them differ.
                Assert.Equal(19, chevrons.Count(c => c.color != chevrons[0].color));
                Color couleur = Marques.Couleur(47);
                // Hearts are named Coeur plus a level. Only milestones at or below 47, so 5
                // through 45, take the level colour.
                Assert.Equal(new[] { 5, 10, 15, 20, 25, 30, 35, 40, 45 }, Fenetre().GetComponentsInChildren<UnityEngine.UI.Image>()
                    .Where(i => i.name.StartsWith("Coeur") && i.color == couleur).Select(i => int.Parse(i.name.Substring(5))));

                // The first milestone not reached is chosen; the arrows move along the scale.
                Assert.Equal(Textes.T("cap_50_nom"), Texte("Nom"));
                Assert.Equal(Textes.T("arbre_dans", 50), Texte("Etat"));
                Assert.Equal(Textes.T("cap_50_effet"), Texte("Effet"));
                Assert.Contains(Textes.T("arbre_pouvoir", 5), Texte("Genre"));
                Assert.Equal("3", Texte("Touche"));
                Assert.Equal(Textes.T("arbre_lance"), Texte("Lancer"));
                // Up moves the selection to 55; two presses of Down go back past 50 to 45, which
                // is already unlocked.
                TransformationTests.Touche(KeyCode.UpArrow);
                Assert.Equal(Textes.T("cap_55_nom"), Texte("Nom"));
                Assert.Equal(Textes.T("arbre_pas_en_jeu"), Texte("Etat"));
                TransformationTests.Touche(KeyCode.DownArrow);
                TransformationTests.Touche(KeyCode.DownArrow);
                Assert.Equal(Textes.T("arbre_debloquee"), Texte("Etat"));

                // Level 100 fills the dial; a power on cooldown shows its wait.
                Niveau(p, 100f);
                // A short wait lets the open window refresh to level 100.
                Moteur.Avancer(0.3f);
                Assert.Equal(Textes.T("arbre_max"), Texte("Vers"));
                // Closes the tree, transforms, casts the first power with key 1, then reopens the
                // tree.
                TransformationTests.Touche(ArbreLouve.Touche.Value);
                TransformationTests.Boire();
                TransformationTests.Touche(KeyCode.Alpha1);
                TransformationTests.Touche(ArbreLouve.Touche.Value);
                Survoler(15);
                // Milestone 15's power was just cast, so the label shows the 3 s wait; 3.3 s later
                // it reads castable again.
                Assert.Equal(Textes.T("arbre_pret_dans", 3), Texte("Lancer"));
                Moteur.Avancer(3.3f);
                Assert.Equal(Textes.T("arbre_lance"), Texte("Lancer"));

                // Enter on the form's milestone closes the tree and switches form.
                Survoler(25);
                Assert.Equal(Textes.T("cap_25_nom"), Texte("Nom"));
                // Enter on milestone 25 closes the tree and pauses the transformation, so she is
                // no longer a she-wolf.
                TransformationTests.Touche(KeyCode.Return);
                Assert.False(ArbreLouve.Ouvert);
                Assert.True(Metamorphose.EnPause(p));
                Assert.False(Louve.EstLouve(p));
            }
            finally
            {
                Recharge.Value = 1f;
                // Escape is pressed only if the tree is still open, so Finir never runs with the
                // window showing.
                if (ArbreLouve.Ouvert) TransformationTests.Touche(KeyCode.Escape);
                TransformationTests.Finir(p);
            }
        }

        [Fact]
        public void LesTouchesLancentLesPouvoirs()
        {
            Player p = TransformationTests.Boire();
            Recharge.Value = 0.01f;
            // Facing the identity rotation makes +z straight ahead, where the wolf stands 5 m
            // away.
            p.transform.rotation = Quaternion.identity;
            Character loup = Loup(0f, 5f);
            try
            {
                // Above her level, attacking or staggered, a key does nothing.
                int messages = Messages.Count;
                // Level 14 is below the first power. A running attack blocks the key, the 1.5 s
                // wait lets that attack end, and then a stagger blocks it too. No press adds a
                // message.
                Niveau(p, 14f);
                TransformationTests.Touche(KeyCode.Alpha1);
                Niveau(p, 100f);
                CorpsTests.Commandes(p, Vector3.zero, attaque: true);
                TransformationTests.Touche(KeyCode.Alpha1);
                Moteur.Avancer(1.5f);
                p.Stagger(Vector3.back);
                TransformationTests.Touche(KeyCode.Alpha1);
                Assert.Equal(messages, Messages.Count);
                // 1.1 s lets the stagger end before the real cast.
                Moteur.Avancer(1.1f);

                // Hati pushes, staggers and frightens what is near; the power then waits 300 s × 0.01.
                TransformationTests.Touche(KeyCode.Alpha1);
                Assert.Equal(Textes.T("cap_15_nom"), Messages.Last());
                TransformationTests.Touche(KeyCode.Alpha1);
                // A second press during the cooldown gets the not-ready message with 3 seconds.
                Assert.Equal(Textes.T("pouvoir_pas_pret", 3), Messages.Last());
                float avant = loup.transform.position.z;
                Moteur.Avancer(0.5f);
                Assert.True(loup.IsStaggering());
                // Half a second after the cast the wolf is staggered and pushed 1.1 to 2 m away.
                Assert.InRange(loup.transform.position.z - avant, 1.1f, 2f);
                avant = loup.transform.position.z;
                Moteur.Avancer(2f);
                // It then flees more than 5 m in two seconds. After 4.2 s more it stays put over a
                // full second, within three decimals.
                Assert.True(loup.transform.position.z - avant > 5f);
                Moteur.Avancer(4.2f);
                avant = loup.transform.position.z;
                Moteur.Avancer(1f);
                Assert.Equal(avant, loup.transform.position.z, 3);
                // The wolf is removed so the following powers do not touch it.
                Object.Destroy(loup.gameObject);

                // The hot-bar button casts too; Gleipnir is not in play.
                ZInput.Appuyes.Add("Hotbar2");
                // Appuyes holds button names read as pressed. It is cleared after one frame so the
                // press does not repeat.
                Moteur.Frame();
                ZInput.Appuyes.Clear();
                Assert.Equal(Textes.T("cap_35_nom"), Messages.Last());
                TransformationTests.Touche(KeyCode.Alpha4);
                Assert.Equal(Textes.T("pouvoir_inactif"), Messages.Last());

                // Bifröst: a 10 m invulnerable rush that hurts each enemy once.
                Moteur.Avancer(1f);
                // A fresh level-3 wolf stands 5 m ahead, inside the 10 m rush path.
                loup = Loup(0f, 5f, 3);
                Vector3 depart = p.transform.position;
                TransformationTests.Touche(KeyCode.Alpha3);
                Assert.True(p.IsDodgeInvincible());
                float vie = p.GetHealth();
                p.Damage(CorpsTests.Coup());
                // A dodgeable blow during the rush changes nothing; after the 0.6 s rush the same
                // blow hurts.
                Assert.Equal(vie, p.GetHealth());
                Moteur.Avancer(0.6f);
                Assert.InRange((p.transform.position - depart).z, 9f, 11f);
                p.Damage(CorpsTests.Coup());
                Assert.True(p.GetHealth() < vie);
                // The wolf lost (35 + 25) × 1.44 × 1.15 ≈ 99.4, checked to one decimal. That is a
                // single hit even though she passed through it.
                Assert.Equal((35f + 25f) * 1.44f * 1.15f, loup.GetMaxHealth() - loup.GetHealth(), 1);
                Moteur.Avancer(1f);

                // Ragnarök then Fenrir weigh on her hits: ×1.25, then ×1.5 more, with a push.
                float Mordre()
                {
                    float vie = loup.GetHealth();
                    loup.Damage(Coup(p, 4f));
                    return vie - loup.GetHealth();
                }
                // Base bite 4. Ragnarök makes it 5 (4 × 1.25). With Fenrir added it is 7.5 (4 ×
                // 1.25 × 1.5).
                Assert.Equal(4f, Mordre(), 3);
                TransformationTests.Touche(KeyCode.Alpha5);
                Assert.Equal(5f, Mordre(), 3);
                // The wolf is moved 3 m ahead so the Fenrir push can be seen as a distance beyond
                // 3.5 m.
                loup.transform.position = p.transform.position + new Vector3(0f, 0f, 3f);
                TransformationTests.Touche(KeyCode.Alpha6);
                Assert.Equal(Textes.T("cap_100_nom"), Messages.Last());
                Assert.True(loup.transform.position.z - p.transform.position.z > 3.5f);
                Assert.Equal(7.5f, Mordre(), 3);
                Moteur.Avancer(20.1f);
                // After 20.1 s both powers have ended and the bite is back to 4.
                Assert.Equal(4f, Mordre(), 3);

                // While she is a she-wolf, the power keys' slots use no item.
                ItemDrop.ItemData hydromel = p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("MeadHealthMinor"), 2);
                p.UseHotbarItem(1);
                // Using hotbar slot 1 leaves the mead stack at 2. After the mead is moved to
                // column 7, slot 8 drinks one.
                Assert.Equal(2, hydromel.m_stack);
                hydromel.m_gridPos = new Vector2i(7, 0);
                p.UseHotbarItem(8);
                Assert.Equal(1, hydromel.m_stack);
                // The mead's effect is removed so it does not carry into later tests.
                p.GetSEMan().RemoveStatusEffect("Potion_health_minor".GetStableHashCode());
            }
            finally
            {
                Recharge.Value = 1f;
                ZInput.Appuyes.Clear();
                Nettoyer();
                TransformationTests.Finir(p);
            }
        }

        [Fact]
        public void LesPouvoirsJouentLeursEffetsALaCouleurDuNiveau()
        {
            Player p = TransformationTests.Boire();
            Recharge.Value = 0.01f;
            // The game's effect, given for this test a network view, a damage area and a light.
            GameObject modele = ZNetScene.instance.GetPrefab("fx_perfectdodge");
            // These components are added to the game's own prefab. Each is kept in ajouts and
            // destroyed in finally so the prefab is restored.
            Component[] ajouts = { modele.AddComponent<ZNetView>(), modele.AddComponent<Aoe>(), modele.AddComponent<Light>() };
            ParticleSystem.MainModule main = modele.GetComponent<ParticleSystem>().main;
            // A blue particle colour and a near-white light make any recolouring easy to detect.
            main.startColor = new Color(0.1f, 0.2f, 0.9f);
            modele.GetComponent<Light>().color = new Color(0.9f, 0.9f, 0.9f);
            try
            {
                Niveau(p, 100f);
                Color couleur = Marques.Couleur(100);
                Color.RGBToHSV(couleur, out float teinte, out float s, out float v);
                TransformationTests.Touche(KeyCode.Alpha3);
                // Single also checks that key 3 spawned exactly one copy.
                GameObject copie = Object.FindObjectsOfType<ParticleSystem>().Single(ps => ps.name == "fx_perfectdodge(Clone)").gameObject;
                // The copy has no ZDO, so it is not registered on the network.
                Assert.Null(copie.GetComponent<ZNetView>().GetZDO());
                // Only the hue is compared; s and v are overwritten and ignored.
                Color.RGBToHSV(copie.GetComponent<ParticleSystem>().main.startColor.color, out float h, out s, out v);
                Assert.Equal(teinte, h, 2);
                // The copied light keeps its own colour. The level colour goes instead to a
                // separate Louve_Eclat light.
                Assert.Equal(new Color(0.9f, 0.9f, 0.9f), copie.GetComponent<Light>().color);
                Assert.Contains(Object.FindObjectsOfType<Light>(), l => l.name == "Louve_Eclat" && l.color == couleur);
                Assert.NotNull(Louve.Etat(p).Visuel.transform.Find("Louve_Trainee").GetComponent<TrailRenderer>());
                Moteur.Avancer(0.4f);
                // 0.4 s later the copy carries no damage area, and sparks fade to the level
                // colour.
                Assert.Null(copie.GetComponent<Aoe>());
                Assert.Contains(Object.FindObjectsOfType<ParticleSystem>(), ps => ps.name == "Louve_Etincelles" && ps.colorOverLifetime.color.gradient.colorKeys.Last().color == couleur);

                // Fenrir: her body grows and her markings blaze until it ends.
                Transform corps = Louve.Etat(p).Visuel.transform;
                Material marques = corps.GetComponentInChildren<SkinnedMeshRenderer>().material;
                // The emission's red channel and her height are taken before Fenrir for
                // comparison.
                float eclat = marques.GetColor("_EmissionColor").r, taille = corps.localScale.y;
                TransformationTests.Touche(KeyCode.Alpha6);
                Moteur.Avancer(1f);
                // One second into Fenrir she is 1.3 times taller with 2.6 times the emission;
                // twenty seconds later both are back.
                Assert.Equal(1.3f * taille, corps.localScale.y, 2);
                Assert.Equal(2.6f * eclat, marques.GetColor("_EmissionColor").r, 2);
                Moteur.Avancer(20f);
                Assert.Equal(taille, corps.localScale.y, 2);
                Assert.Equal(eclat, marques.GetColor("_EmissionColor").r, 2);
            }
            finally
            {
                Recharge.Value = 1f;
                foreach (Component c in ajouts) Object.Destroy(c);
                TransformationTests.Finir(p);
                // Three seconds pass so leftover effects finish before the next test.
                Moteur.Avancer(3f);
            }
        }

        [Fact]
        public void LesTraitsSuiventLeNiveau()
        {
            // Frost hurts a human; her fur is immune to it.
            HitData Gel() => new HitData { m_damage = { m_frost = 5f } };
            float vie = Joueur.GetHealth();
            Joueur.Damage(Gel());
            Assert.True(Joueur.GetHealth() < vie);
            Player p = TransformationTests.Boire();
            Recharge.Value = 0.01f;
            p.transform.rotation = Quaternion.identity;
            // A level-10 wolf stands 10 m to her side, away from the pounce path along z.
            Character loup = Loup(10f, 0f, 10);
            // A bare StatusEffect named Wet checks that she refuses the wet effect.
            StatusEffect mouille = ScriptableObject.CreateInstance<StatusEffect>();
            mouille.name = "Wet";
            float Total(Character de, float degats, Character cible = null)
            {
                HitData coup = Coup(de, degats);
                (cible ?? loup).Damage(coup);
                // Total reads the hit after Damage has handled it, so the number includes what her
                // traits added or removed.
                return coup.GetTotalDamage();
            }
            // What a second of running or sneaking costs her, and what a second heals her.
            float Endurance(bool course)
            {
                // Returns stamina spent in one second moving backward, running or sneaking; the
                // second call stops moving but keeps the crouch state.
                float avant = p.GetStamina();
                CorpsTests.Commandes(p, Vector3.back, accroupi: !course, course: course);
                Moteur.Avancer(1f);
                CorpsTests.Commandes(p, Vector3.zero, accroupi: !course);
                return avant - p.GetStamina();
            }
            float Soin()
            {
                // Health gained in one second from half health.
                p.SetHealth(p.GetMaxHealth() / 2f);
                Moteur.Avancer(1f);
                return p.GetHealth() - p.GetMaxHealth() / 2f;
            }
            bool Lucioles() => loup.GetComponentsInChildren<ParticleSystem>().Any(ps => ps.name == "Louve_Lucioles");
            try
            {
                Niveau(p, 4f);
                // A 40-damage hit leaves the wolf wounded. At level 4 no fireflies appear yet,
                // which the level-10 check later contrasts.
                Total(p, 40f);
                p.GetSEMan().AddStatusEffect(mouille);
                Moteur.Avancer(0.6f);
                Assert.False(Lucioles());
                Assert.False(p.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectWet));
                vie = p.GetHealth();
                p.Damage(Gel());
                Assert.Equal(vie, p.GetHealth());

                // 5: fireflies over a wounded creature, gone once it heals; 10: longer running.
                Niveau(p, 9f);
                Moteur.Avancer(0.6f);
                float course = Endurance(true);
                Niveau(p, 10f);
                Moteur.Avancer(0.6f);
                Assert.True(Lucioles());
                // At level 10 running costs at least 0.5 less than at 9, but still costs
                // something.
                Assert.InRange(Endurance(true), 0.01f, course - 0.5f);
                loup.Heal(1000f);
                Moteur.Avancer(0.6f);
                // Once the wolf is healed, its fireflies go away.
                Assert.False(Lucioles());

                // 20: fire on her strong hits.
                Assert.Equal(40f, Total(p, 40f), 3);
                Niveau(p, 20f);
                Assert.Equal(46f, Total(p, 40f), 3);
                // At level 20 a 40 hit becomes 46, but a 5 hit stays 5.
                Assert.Equal(5f, Total(p, 5f), 3);

                // 30: a longer pounce that staggers the prey on landing.
                Niveau(p, 30f);
                Character proie = Loup(0f, 8f, 10);
                Vector3 depart = p.transform.position;
                CorpsTests.Commandes(p, Vector3.zero, secondaire: true);
                Moteur.Avancer(0.5f);
                // The level-30 pounce travels 5.5 to 7 m, against 4 to 5 m in LeBondVaVersLaProie,
                // and staggers the wolf 8 m ahead.
                Assert.InRange((p.transform.position - depart).z, 5.5f, 7f);
                Assert.True(proie.IsStaggering());
                Moteur.Avancer(1f);

                // 40: free sneaking, and the first strike from the ambush pose is doubled; 45: night healing.
                Niveau(p, 39f);
                Moteur.Avancer(0.6f);
                Assert.True(Endurance(false) > 0f);
                Niveau(p, 40f);
                Moteur.Avancer(0.6f);
                // Sneaking costs stamina at 39 and nothing at 40.
                Assert.True(Endurance(false) <= 0f);
                Niveau(p, 45f);
                CorpsTests.Commandes(p, Vector3.zero, accroupi: true);
                EnvMan.Nuit = true;
                Moteur.Avancer(1.5f);
                // After 1.5 s crouched at night, the first hit is 26 and the next 13, so the
                // doubling is used once.
                Assert.Equal(26f, Total(p, 10f), 3);
                Assert.Equal(13f, Total(p, 10f), 3);
                CorpsTests.Commandes(p, Vector3.zero, accroupi: true);
                float nuit = Soin();
                EnvMan.Nuit = false;
                Moteur.Avancer(0.6f);
                // Night healing beats day healing at 45. At 44 it beats night healing too, so the
                // trait begins at 45.
                Assert.True(nuit > Soin() + 0.1f);
                EnvMan.Nuit = true;
                Niveau(p, 44f);
                Moteur.Avancer(0.6f);
                Assert.True(nuit > Soin() + 0.1f);

                // 65: her tamed wolves hit harder, more so during Ragnarök.
                Character ami = Loup(2f, 0f);
                ami.SetTamed(true);
                Assert.Equal(10f, Total(ami, 10f), 3);
                Niveau(p, 80f);
                // Her tamed wolf's 10 becomes 12 at level 80, and 15 under Ragnarök (12 × 1.25).
                Assert.Equal(12f, Total(ami, 10f), 3);
                TransformationTests.Touche(KeyCode.Alpha5);
                Assert.Equal(15f, Total(ami, 10f), 3);

                // 75: a kill heals her 8 %; 85: blows on her are cut by 15 %.
                p.SetHealth(10f);
                Total(p, 1000f, Loup(0f, 3f));
                // The kill raises health from 10 by 8 % of maximum.
                Assert.Equal(10f + 0.08f * p.GetMaxHealth(), p.GetHealth(), 3);
                p.SetHealth(p.GetMaxHealth());
                Assert.Equal(10f, Total(loup, 10f, p), 3);
                Niveau(p, 85f);
                // A 10 blow on her stays 10 at 80 and drops to 8.5 at 85.
                Assert.Equal(8.5f, Total(loup, 10f, p), 3);
                Moteur.Avancer(3f);
            }
            finally
            {
                EnvMan.Nuit = false;
                Recharge.Value = 1f;
                Nettoyer();
                TransformationTests.Finir(p);
                // Health is refilled so later tests start whole.
                p.SetHealth(p.GetMaxHealth());
            }
        }

        [Fact]
        public void LesBancsDEssaiFontLeurRapport()
        {
            // A fresh folder per run keeps report files from earlier runs out of the count.
            string dossier = Path.Combine(Path.GetTempPath(), "shewolf-banc-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dossier);
            try
            {
                // EssaiBanc returns a text report and writes its files into the folder. It opens
                // and closes the tree, which must be closed afterward.
                string arbre = ArbreLouve.EssaiBanc(dossier);
                Assert.Contains("ouverture : ouvert=True", arbre);
                Assert.Contains("compte comme un menu=True", arbre);
                Assert.Contains("fermeture : ouvert=False", arbre);
                Assert.Contains("13 langues", arbre);
                Assert.False(ArbreLouve.Ouvert);
                string trop = File.ReadAllText(Path.Combine(dossier, "arbre_textes_trop_grands.txt"));
                // The report ends with a count that must equal the non-empty lines of the file
                // listing oversized texts.
                Assert.EndsWith("plus grands que leur place : " + trop.Split('\n', StringSplitOptions.RemoveEmptyEntries).Length, arbre);

                string magie = MagieLouve.EssaiBanc(dossier);
                Assert.Contains("fx_Fader_Roar 1 systèmes, 0 lumières", magie);
                Assert.Contains("matières : pixels « pixel_additive »", magie);
                Assert.DoesNotContain("ABSENT", magie);
                Assert.EndsWith("nos systèmes : fabriqués", magie);
                // The magic bench leaves a Louve_Rune particle system in the scene, and that is
                // checked before the folder is removed.
                Assert.Contains(Object.FindObjectsOfType<ParticleSystem>(), ps => ps.name == "Louve_Rune");
            }
            finally
            {
                // Recursive delete removes the bench's files along with the folder.
                Directory.Delete(dossier, true);
                Moteur.Avancer(3f);
            }
        }
    }
}
