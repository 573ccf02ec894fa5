/*
 * Drives a transformed player frame by frame and reads the she-wolf HUD layer by child path. It
 * checks the health dial, meal slots, emblem timer, litter indicators, power bar, window frames,
 * the colour of the markings and the aura effects. The helpers TransformationTests.Boire and Finir
 * bracket each transformation. Moteur.Frame and Moteur.Avancer advance time so that updates run.
 * Every test changes shared state such as config entries, custom data, the EnvMan flags and a
 * private cooldown dictionary, and puts it back in finally, because the "Jeu" collection runs all
 * these tests one after another on one game.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using MelvoLin;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace SheWolf.Tests
{
    [Collection("Jeu")]
    public class HudTests
    {
        private static readonly Color Ambre = new Color(0.89f, 0.64f, 0.1f);
        private static readonly Color Sombre = new Color(0.07f, 0.05f, 0.04f, 0.92f);
        private static Player Joueur => Player.m_localPlayer;
        /// <summary>
        /// The whole layer hangs under the HUD root as "LouveHud". Every lookup below goes through
        /// it, so it returns null when the layer has not been built.
        /// </summary>
        private static Transform Calque => Hud.instance.m_rootObject.transform.Find("LouveHud");
        private static T Piece<T>(string chemin) where T : Component => Calque.Find(chemin).GetComponent<T>();
        private static string Texte(string chemin) => Piece<TMP_Text>(chemin).text;
        /// <summary>
        /// Wraps a key name in the same colour tag the help line uses, so the expected text can be
        /// built with Textes.T.
        /// </summary>
        private static string Doree(string touche) => "<color=#E8B04A>" + touche + "</color>";

        [Fact]
        public void LInterfaceDeLaLouveRecouvreLeHud()
        {
            Hud hud = Hud.instance;
            Sprite reticule = hud.m_crosshair.sprite;
            Color vie = hud.m_healthBarFast.m_bar.color, endurance = hud.m_staminaBar2Fast.m_bar.color;
            Vector3 barres = hud.m_staminaBar2Root.position, eitr = hud.m_eitrBarRoot.position;
            // Compares the HUD with the sprite, colours and positions captured before the
            // transformation. It runs before the transformation, with the layer switched off, and
            // after the transformation ends, so the layer must undo every change it makes.
            void CommeLeJeu()
            {
                Assert.True(Calque == null || !Calque.gameObject.activeSelf);
                Assert.Same(reticule, hud.m_crosshair.sprite);
                Assert.Equal(vie, hud.m_healthBarFast.m_bar.color);
                Assert.Equal(endurance, hud.m_staminaBar2Fast.m_bar.color);
                Assert.Equal(barres, hud.m_staminaBar2Root.position);
                Assert.Equal(eitr, hud.m_eitrBarRoot.position);
                CanvasGroup sante = hud.m_healthPanel.GetComponent<CanvasGroup>();
                Assert.True(sante == null || sante.alpha == 1f);
            }
            Moteur.Frame();
            CommeLeJeu();
            Player p = TransformationTests.Boire();
            try
            {
                Assert.True(Calque.gameObject.activeSelf);
                Assert.Equal("LouveHud_hud_reticule", hud.m_crosshair.sprite.name);
                Assert.Equal(new Color(0.78f, 0.1f, 0.07f), hud.m_healthBarFast.m_bar.color);
                Assert.Equal(Ambre, hud.m_staminaBar2Fast.m_bar.color);
                Assert.Equal(0f, hud.m_healthPanel.GetComponent<CanvasGroup>().alpha);
                // The game's bars stand above the she-wolf's plates.
                Assert.True(hud.m_staminaBar2Root.position.y > barres.y && hud.m_eitrBarRoot.position.y > eitr.y);

                // Switching the layer off must restore the game's HUD after one frame even while
                // the form is still active. Switching it back on must show the layer again.
                LouveHud.Active.Value = false;
                Moteur.Frame();
                CommeLeJeu();
                LouveHud.Active.Value = true;
                Moteur.Frame();
                Assert.True(Calque.gameObject.activeSelf);
            }
            finally
            {
                // The setting is restored in finally so that a failed assertion cannot leave the
                // layer off for later tests.
                LouveHud.Active.Value = true;
                TransformationTests.Finir(p);
            }
            CommeLeJeu();
        }

        [Fact]
        public void LeCadranMontreLaVieEtLesRepas()
        {
            Player p = TransformationTests.Boire();
            ItemDrop.ItemData viande = ObjectDB.instance.GetItemPrefab("CookedMeat").GetComponent<ItemDrop>().m_itemData;
            Color Chevron() => Piece<Image>("CadranVie/Chevron29").color;
            try
            {
                float max = p.GetMaxHealth();
                // Setting health 0.1 below half checks that the shown value is rounded up with
                // CeilToInt, and that Chevron14 is already dark at that point.
                p.SetHealth(max * 0.5f - 0.1f);
                Moteur.Frame();
                Assert.Equal(Mathf.CeilToInt(p.GetHealth()).ToString(), Texte("CadranVie/Vie"));
                Assert.Equal(Mathf.CeilToInt(max).ToString(), Texte("CadranVie/VieMax"));
                Assert.False(Piece<Image>("Sang").enabled);
                Assert.Equal(Sombre, Piece<Image>("CadranVie/Chevron14").color);

                // Under 35 % the haze shows; under 25 % the dial's red pulses.
                p.SetHealth(max * 0.3f);
                Moteur.Frame();
                Assert.True(Piece<Image>("Sang").enabled);
                Color avant = Chevron();
                // At 30 % the chevron keeps its colour over 0.1 s. At 20 % the same wait must
                // change it, which shows the pulse starts only below 25 %.
                Moteur.Avancer(0.1f);
                Assert.Equal(avant, Chevron());
                p.SetHealth(max * 0.2f);
                Moteur.Frame();
                avant = Chevron();
                Moteur.Avancer(0.1f);
                Assert.NotEqual(avant, Chevron());

                // Meal slots follow list order. 1700 s shows as "29 min" because 1700/60 is about
                // 28.3, rounded up. 30 s stays in seconds and takes the reddish colour, and the
                // empty third slot hides its icon and clears its text.
                p.GetFoods().Add(new Player.Food { m_item = viande, m_time = 1700f });
                p.GetFoods().Add(new Player.Food { m_item = viande, m_time = 30f });
                Moteur.Avancer(0.6f);
                Assert.Same(viande.GetIcon(), Piece<Image>("Repas0/Plat").sprite);
                Assert.Equal("29 min", Texte("Repas0/Minutes"));
                Assert.Equal(Ambre, Piece<Image>("Repas0/Temps").color);
                Assert.Equal("30 s", Texte("Repas1/Minutes"));
                Assert.Equal(new Color(0.89f, 0.27f, 0.16f), Piece<Image>("Repas1/Temps").color);
                Assert.False(Piece<Image>("Repas2/Plat").enabled);
                Assert.Equal("", Texte("Repas2/Minutes"));
            }
            finally
            {
                p.GetFoods().Clear();
                p.SetHealth(p.GetMaxHealth());
                TransformationTests.Finir(p);
            }
        }

        [Fact]
        public void LEmblemeDitLeTempsLesTouchesEtLaLaisse()
        {
            Player p = Joueur;
            TransformationTests.Niveau(p, 25f);
            TransformationTests.Boire();
            Player tenant = HurlementLaisseTests.Autre("Astrid", p.transform.position);
            ZNetView vue = p.GetComponent<ZNetView>();
            try
            {
                // 100.5 s of form and two drops of a minute each: 3:41, the chevrons pulse red.
                p.GetInventory().AddItem(Louve.Gouttes, 2);
                // This leaves 100.5 s of form. With 2 × 60 s from the drops the total is 220.5 s,
                // which the timer rounds up to 3:41.
                TransformationTests.Forme(p).m_time = TransformationTests.Forme(p).m_ttl - 100.5f;
                Moteur.Frame();
                Assert.Equal(Textes.T("hud_temps", "3:41"), Texte("Etat/Temps"));
                Color plein = Piece<Image>("Embleme/Chevron29").color;
                Assert.True(plein.r > 0.5f && plein.g < 0.2f);
                Assert.Equal(Sombre, Piece<Image>("Embleme/Chevron26").color);
                // The help line lists three fixed controls and the configured howl key, each
                // wrapped by Doree.
                Assert.Equal(Textes.T("hud_commandes", Doree("MMB"), Doree("RMB"), Doree("Space"), Doree(Hurlement.Touche.Value.ToString())), Texte("Aide"));
                Assert.Equal("", Texte("Etat/Laisse"));

                // The same leash RPC is invoked twice: the first call shows the holder's name and
                // icon, and the second removes the icon again.
                vue.InvokeRPC(Louve.RpcLaisse, tenant.GetZDOID());
                Moteur.Avancer(1f);
                Assert.True(Piece<Image>("Etat/IconeLaisse").enabled);
                Assert.Equal(Textes.T("hud_laisse", "Astrid"), Texte("Etat/Laisse"));
                vue.InvokeRPC(Louve.RpcLaisse, tenant.GetZDOID());
                Moteur.Avancer(1f);
                Assert.False(Piece<Image>("Etat/IconeLaisse").enabled);
            }
            finally
            {
                // The second player created for the leash is destroyed in finally so it does not
                // stay in the scene for later tests.
                Object.Destroy(tenant.gameObject);
                TransformationTests.Finir(p);
            }
        }

        [Fact]
        public void LaPorteeSAfficheSurLeHud()
        {
            Player p = TransformationTests.Boire();
            bool[] Visibles(string nom) => Enumerable.Range(0, 5).Select(i => Piece<Image>("Etat/" + nom + i).enabled).ToArray();
            try
            {
                // Half the gestation gone: two paws of three are amber.
                Portee.Ecrire(p, Portee.CleGestation, 90f);
                Moteur.Avancer(1f);
                Assert.Equal(Textes.T("hud_portee", "1:30"), Texte("Etat/Portee"));
                Assert.Equal(new[] { true, true, true, false, false }, Visibles("Patte"));
                Assert.NotEqual(Ambre, Piece<Image>("Etat/Patte0").color);
                Assert.Equal(Ambre, Piece<Image>("Etat/Patte1").color);
                Assert.DoesNotContain(true, Visibles("Coeur"));

                // Two love points out of the Wolf's four.
                p.m_customData.Remove(Portee.CleGestation);
                Portee.Ecrire(p, Portee.CleAmour, 2f);
                Moteur.Avancer(1f);
                Assert.Equal(Textes.T("hud_amour"), Texte("Etat/Portee"));
                Assert.Equal(new[] { true, true, true, true, false }, Visibles("Coeur"));
                // Of the four visible hearts, only the last two take the red colour.
                Assert.Equal(new[] { false, false, true, true }, Enumerable.Range(0, 4).Select(i => Piece<Image>("Etat/Coeur" + i).color == new Color(0.86f, 0.16f, 0.22f)));
                Assert.DoesNotContain(true, Visibles("Patte"));
            }
            finally
            {
                // Both keys are removed from the player's custom data so that later tests start
                // with no litter state.
                p.m_customData.Remove(Portee.CleGestation);
                p.m_customData.Remove(Portee.CleAmour);
                TransformationTests.Finir(p);
            }
        }

        [Fact]
        public void LaBarreMontreLesPouvoirs()
        {
            System.Type capacites = AccessTools.TypeByName("MelvoLin.CapacitesLouve");
            // The cooldowns and the first power's key are private static state, reached by
            // reflection. Both are copied here and restored in finally so later tests see them
            // unchanged.
            Dictionary<int, float> pretA = Traverse.Create(capacites).Field("pretA").GetValue<Dictionary<int, float>>();
            ConfigEntry<KeyCode> touche = Traverse.Create(Traverse.Create(capacites).Field("Pouvoirs").GetValue<object[]>()[0]).Field("Touche").GetValue<ConfigEntry<KeyCode>>();
            Dictionary<int, float> avant = new Dictionary<int, float>(pretA);
            KeyCode toucheAvant = touche.Value;
            Player p = Joueur;
            TransformationTests.Niveau(p, 40f);
            TransformationTests.Boire();
            try
            {
                pretA.Clear();
                // Only the level-15 power gets a cooldown, 75 s from now, shown as "1:15". After
                // 15 s it shows "1:00". The fill drops from 0.25 to 0.2, in proportion to 75 s and
                // 60 s remaining.
                pretA[15] = Time.time + 75f;
                Moteur.Frame();
                Transform barre = Calque.Find("Pouvoirs");
                Assert.Equal(new[] { "Pouvoir15", "Pouvoir35", "Pouvoir50", "Pouvoir60", "Pouvoir80", "Pouvoir100" },
                    Enumerable.Range(0, barre.childCount).Select(i => barre.GetChild(i).name).Where(n => n.StartsWith("Pouvoir")));
                Assert.Equal("1:15", Texte("Pouvoirs/Pouvoir15/Temps"));
                Assert.Equal(0.25f, Piece<Image>("Pouvoirs/Pouvoir15/Recharge").fillAmount, 2);
                Assert.Equal(new Color(0.59f, 0.55f, 0.5f), Piece<Image>("Pouvoirs/Pouvoir15/Icone").color);
                Assert.Equal("", Texte("Pouvoirs/Pouvoir35/Temps"));
                Assert.Equal(0f, Piece<Image>("Pouvoirs/Pouvoir35/Recharge").fillAmount);
                // At level 40 the ready power 35 takes the level colour. Power 50 is still locked:
                // its time text shows the level it needs and it is faded to alpha 0.72.
                Assert.Equal(Marques.Couleur(40), Piece<Image>("Pouvoirs/Pouvoir35/Icone").color);
                Assert.Equal("50", Texte("Pouvoirs/Pouvoir50/Temps"));
                Assert.Equal(0.72f, Piece<CanvasGroup>("Pouvoirs/Pouvoir50").alpha);
                Assert.Equal("1", Texte("Pouvoirs/Pouvoir15/Touche/Lettre"));
                Assert.Equal("6", Texte("Pouvoirs/Pouvoir100/Touche/Lettre"));

                Moteur.Avancer(15f);
                Assert.Equal("1:00", Texte("Pouvoirs/Pouvoir15/Temps"));
                Assert.Equal(0.2f, Piece<Image>("Pouvoirs/Pouvoir15/Recharge").fillAmount, 2);
                // A changed key setting must show on the label after one frame.
                touche.Value = KeyCode.F;
                Moteur.Frame();
                Assert.Equal("F", Texte("Pouvoirs/Pouvoir15/Touche/Lettre"));
            }
            finally
            {
                pretA.Clear();
                foreach (KeyValuePair<int, float> k in avant) pretA[k.Key] = k.Value;
                touche.Value = toucheAvant;
                TransformationTests.Finir(p);
            }
        }

        [Fact]
        public void LesFenetresPrennentLeCadreDeLaLouve()
        {
            InventoryGui gui = InventoryGui.instance;
            Image fond = gui.m_player.Find("bkg").GetComponent<Image>();
            Color couleur = fond.color;
            Player p = TransformationTests.Boire();
            GameObject cadre;
            try
            {
                gui.Show();
                Moteur.Frame();
                // While transformed the game's window background becomes fully transparent and the
                // she-wolf frame is shown as a child of it. The crafting panel gets a frame as
                // well.
                Assert.Equal(0f, fond.color.a);
                cadre = fond.transform.Find("LouveFenetre").gameObject;
                Assert.True(cadre.activeSelf);
                Assert.Equal("LouveHud_hud_fenetre", cadre.GetComponent<Image>().sprite.name);
                Assert.NotNull(gui.m_crafting.Find("bkg/LouveFenetre"));
            }
            finally
            {
                gui.Hide();
                TransformationTests.Finir(p);
            }
            // After the window is hidden and the form ends, the original background colour comes
            // back and the frame is switched off, not removed.
            Assert.Equal(couleur, fond.color);
            Assert.False(cadre.activeSelf);
        }

        [Fact]
        public void LesMarquesPrennentLaCouleurDuNiveau()
        {
            Player p = TransformationTests.Boire();
            Material Peau() => p.transform.Find("LouveVisuel").GetComponentInChildren<SkinnedMeshRenderer>().material;
            Light Lueur() => p.transform.Find("LouveVisuel").GetComponentsInChildren<Light>().SingleOrDefault(l => l.name == "Louve_Lueur");
            // Every pixel of the emission map must have the same colour, so the map is one flat
            // tint.
            Color32 Teinte() => Assert.Single(((Texture2D)Peau().GetTexture("_EmissionMap")).GetPixels32().Distinct());
            // The fur, glow, light and on/off settings only show up after a new transformation, so
            // each change is followed by removing the effect, waiting 0.5 s and drinking again.
            void Retransformer()
            {
                p.GetSEMan().RemoveStatusEffect(Louve.Effet.NameHash());
                Moteur.Avancer(0.5f);
                TransformationTests.Boire();
            }
            try
            {
                Assert.Equal(new Color32(0, 255, 255, 255), Teinte());
                Assert.True(Peau().IsKeywordEnabled("_EMISSION"));
                Assert.Equal(Color.white * 1.7f, Peau().GetColor("_EmissionColor"));
                // The fur colour is the Fourrure value times fixed per-channel factors. With 0.32
                // this gives 0.3008, 0.3104 and 0.3488.
                Assert.Equal(new Color(0.32f * 0.94f, 0.32f * 0.97f, 0.32f * 1.09f, 1f), Peau().GetColor("_Color"));
                Assert.Equal(Marques.Couleur(1), Lueur().color);
                Assert.Equal(4f, Lueur().range);
                Assert.Equal(1.36f, Lueur().intensity);

                // A level change during the form recolours the map and the light within 0.6 s,
                // with no new transformation.
                TransformationTests.Niveau(p, 100f);
                Moteur.Avancer(0.6f);
                Assert.Equal(new Color32(161, 0, 255, 255), Teinte());
                Assert.Equal(Marques.Couleur(100), Lueur().color);

                Marques.Fourrure.Value = 0.5f;
                Marques.Eclat.Value = 3f;
                Marques.LumierePortee.Value = 0f;
                Retransformer();
                Assert.Equal(Color.white * 3f, Peau().GetColor("_EmissionColor"));
                Assert.Equal(new Color(0.5f * 0.94f, 0.5f * 0.97f, 0.5f * 1.09f, 1f), Peau().GetColor("_Color"));
                // A light range of 0 removes the glow light completely.
                Assert.Null(Lueur());

                Marques.Actives.Value = false;
                Retransformer();
                Assert.Null(Peau().GetTexture("_EmissionMap"));
            }
            finally
            {
                // Restores the values that the first assertions expect, so this test can run
                // again.
                Marques.Actives.Value = true;
                Marques.Fourrure.Value = 0.32f;
                Marques.Eclat.Value = 1.7f;
                Marques.LumierePortee.Value = 4f;
                TransformationTests.Finir(p);
            }
        }

        [Fact]
        public void LAuraSuitLeNiveauLAllureEtLeTemps()
        {
            Player p = Joueur;
            TransformationTests.Niveau(p, 45f);
            TransformationTests.Boire();
            Transform visuel = p.transform.Find("LouveVisuel");
            Material peau = visuel.GetComponentInChildren<SkinnedMeshRenderer>().material;
            bool Emet(string nom)
            {
                ParticleSystem ps = visuel.Find("Louve_" + nom)?.GetComponent<ParticleSystem>();
                return ps != null && ps.emission.enabled && ps.isPlaying;
            }
            try
            {
                // Running lights the embers, and stopping puts them out. Frost shows in the cold
                // or in the DeepNorth biome, and goes out in Meadows when neither holds.
                CorpsTests.Commandes(p, Vector3.forward, course: true);
                Moteur.Avancer(0.5f);
                Assert.True(Emet("Braises"));
                CorpsTests.Commandes(p, Vector3.zero);
                Moteur.Avancer(0.5f);
                Assert.False(Emet("Braises"));

                Assert.False(Emet("Givre"));
                EnvMan.Froid = true;
                Moteur.Avancer(0.3f);
                Assert.True(Emet("Givre"));
                EnvMan.Froid = false;
                EnvMan.Biome = Heightmap.Biome.DeepNorth;
                Moteur.Avancer(0.3f);
                Assert.True(Emet("Givre"));
                EnvMan.Biome = Heightmap.Biome.Meadows;
                Moteur.Avancer(0.3f);
                Assert.False(Emet("Givre"));

                // Still on the ground at night: the moonbeam rises and the markings pulse.
                EnvMan.Nuit = true;
                Moteur.Avancer(1.5f);
                Assert.True(Emet("RayonDeLune"));
                Assert.True(visuel.Find("Louve_LumiereDeLune").GetComponent<Light>().intensity > 1f);
                // Over 75 frames the red channel of the emission colour must vary by more than
                // 0.2, which shows the markings pulse.
                float[] eclats = Enumerable.Range(0, 75).Select(_ => { Moteur.Frame(); return peau.GetColor("_EmissionColor").r; }).ToArray();
                Assert.True(eclats.Max() - eclats.Min() > 0.2f);

                // In the ambush pose the mist hides her and dims the markings.
                CorpsTests.Commandes(p, Vector3.zero, accroupi: true);
                Moteur.Avancer(0.5f);
                Assert.True(visuel.Find("Louve_Brume").gameObject.activeSelf);
                Assert.False(Emet("RayonDeLune"));
                // While the mist shows, the emission is 1.7 × 0.35 and the moonbeam stops.
                Assert.Equal(1.7f * 0.35f, peau.GetColor("_EmissionColor").r, 3);
                // The same crouch command is sent again and turns the mist off, so the crouch
                // input works as a toggle.
                CorpsTests.Commandes(p, Vector3.zero, accroupi: true);
                Moteur.Avancer(0.5f);
                Assert.False(visuel.Find("Louve_Brume").gameObject.activeSelf);
            }
            finally
            {
                EnvMan.Nuit = EnvMan.Froid = false;
                EnvMan.Biome = Heightmap.Biome.Meadows;
                // Sends crouch only if the player is still crouching, which turns it off before
                // the form ends.
                CorpsTests.Commandes(p, Vector3.zero, accroupi: p.IsCrouching());
                TransformationTests.Finir(p);
            }
        }
    }
}
