/*
 * Tests the she-wolf's howl, the leash other players can put on her, her hover text and the glow
 * her instinct gives nearby creatures. Each test makes the local player the she-wolf with
 * TransformationTests.Boire and spawns extra players with Autre. It switches Player.m_localPlayer
 * to act from another player's side, then moves time forward with Moteur before asserting. Each
 * test puts back what it changed in a finally block: config values, the local player and spawned
 * objects. Quitter or TransformationTests.Finir runs last, so the next test in the "Jeu"
 * collection starts from a human local player.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using MelvoLin;
using UnityEngine;
using UnityEngine.Animations;
using Xunit;
using Object = UnityEngine.Object;

namespace SheWolf.Tests
{
    /// <summary>
    /// xUnit runs tests of one collection one after another, so these tests can share and mutate
    /// the single game world without running at the same time as the other "Jeu" test classes.
    /// </summary>
    [Collection("Jeu")]
    public class HurlementLaisseTests
    {
        /// <summary>
        /// Read from the HUD at each use, so Last() and counts see messages added after the test
        /// began.
        /// </summary>
        private static List<string> Messages => MessageHud.instance.m_messages;
        /// <summary>
        /// Key used with the object to look up a recorded emission value in MaterialMan, which
        /// Teinte reads.
        /// </summary>
        private static readonly int Emission = Shader.PropertyToID("_EmissionColor");

        /// <summary>
        /// Presses whatever key is configured for the howl, through the same helper the
        /// transformation tests use.
        /// </summary>
        private static void Hurler() => TransformationTests.Touche(Hurlement.Touche.Value);

        /// <summary>Another player in the world, besides the local one.</summary>
        internal static Player Autre(string nom, Vector3 ou)
        {
            // The name goes into m_nomJoueur, and the tests later expect it ("Ragnar", "Sigrid")
            // in messages and hover texts.
            Player q = Object.Instantiate(Game.instance.m_playerPrefab, ou, Quaternion.identity).GetComponent<Player>();
            q.m_nomJoueur = nom;
            return q;
        }

        /// <summary>The local player is the she-wolf again, the others leave, she turns human.</summary>
        private static void Quitter(Player p, params Player[] autres)
        {
            // Tests hand the local role to other players, so it is handed back before Finir runs
            // on the she-wolf.
            Player.m_localPlayer = p;
            // Unity's bool conversion filters out players the test already destroyed, so Destroy
            // is never called twice on one object.
            foreach (Player q in autres.Where(q => q)) Object.Destroy(q.gameObject);
            TransformationTests.Finir(p);
        }

        /// <summary>
        /// The holder's ZDOID is stored on the she-wolf's ZDO under Louve.HashLaisse; IsNone()
        /// there means nobody holds her.
        /// </summary>
        private static ZDOID Tenant(Player p) => p.GetComponent<ZNetView>().GetZDO().GetZDOID(Louve.HashLaisse);

        [Fact]
        public void LaLouveHurleALaLune()
        {
            Player p = Player.m_localPlayer;
            // Still human, the howl key must leave every audio source on the player silent.
            Hurler();
            Assert.DoesNotContain(p.GetComponentsInChildren<AudioSource>(), s => s.isPlaying);
            float volume = Hurlement.Volume.Value;
            Hurlement.Volume.Value = 0.6f;
            p = TransformationTests.Boire();
            // Single throws unless exactly one loaded clip has this name; its length is the base
            // of the expected howl duration.
            AudioClip jeu = Resources.FindObjectsOfTypeAll<AudioClip>().Single(c => c.name == "Werewolf_Howl1");
            // Hurlement's private static "cherche" is written false before the synthesized-howl
            // check and again in finally, so later tests see the same value.
            Traverse cache = Traverse.Create(typeof(Hurlement)).Field("cherche");
            try
            {
                Animator anim = p.GetComponent<LouveJoueur>().Visuel.GetComponent<Animator>();
                Hurler();
                AudioSource voix = p.transform.Find("LouveVoix").GetComponent<AudioSource>();
                Assert.True(voix.isPlaying);
                Assert.Equal(Hurlement.NomSon.Value, voix.clip.name);
                Assert.Equal(0.6f, voix.volume);
                Assert.Equal("SFX", voix.outputAudioMixerGroup.name);
                // Among the animator's outputs, the one whose source clip is "C_Hawl"; its
                // playable is kept to check speed, time and lifetime.
                AnimationClipPlayable clip = anim.Sorties.Single(s => s.GetSourcePlayable().GetAnimationClip().name == "C_Hawl").GetSourcePlayable();
                float duree = jeu.length / voix.pitch;
                // The animation speed is 2.5 over the sound's real duration; for example, a 5 s
                // clip at pitch 1 gives duree 5 and an expected speed of 0.5, to three decimals.
                Assert.Equal(2.5 / duree, clip.GetSpeed(), 3);

                Moteur.Avancer(1f);
                // A second press one second into the howl must not restart it: the same playable
                // stays valid with its time between 0.8 and 1.0.
                Hurler();
                Assert.True(clip.IsValid());
                Assert.InRange(clip.GetTime(), 0.8, 1.0);
                // Ends at duree + 0.1 after the first howl (1 + duree − 0.9), just past the
                // sound's end, when both the playable and the voice must be gone.
                Moteur.Avancer(duree - 0.9f);
                Assert.False(clip.IsValid());
                Assert.False(voix.isPlaying);

                // Without the wolf's howl clip, her neck and head lift and her jaw opens.
                Moteur.Avancer(1f);
                // With no controller the howl clip cannot play, so the bones show the fallback
                // pose.
                anim.runtimeAnimatorController = null;
                Transform[] os = anim.GetComponentsInChildren<Transform>();
                Transform[] pose = new[] { "Neck", "Head", "Jaw" }.Select(n => os.Single(t => t.name == n)).ToArray();
                Quaternion[] avant = pose.Select(t => t.localRotation).ToArray();
                Hurler();
                Moteur.Avancer(0.5f);
                // Each bone's rotation relative to its starting one is applied to forward; the y
                // of the result is positive when the bone tilts up and negative when it tilts
                // down.
                float[] leve = pose.Select((t, i) => (t.localRotation * Quaternion.Inverse(avant[i]) * Vector3.forward).y).ToArray();
                // On failure the three values are printed.
                Assert.True(leve[0] > 0.3f && leve[1] > 0.3f && leve[2] < -0.2f, string.Join(" ", leve));

                // With no game howl, a synthesized one.
                Moteur.Avancer(4f);
                // Renaming the game's clip makes the lookup by name find nothing.
                jeu.name = "absent";
                cache.SetValue(false);
                Hurler();
                Assert.Equal("LouveHurlement_Synthese", voix.clip.name);
                // The synthesized clip must last 3.4 s, to two decimals.
                Assert.Equal(3.4f, voix.clip.length, 2);
                Assert.True(voix.isPlaying);
            }
            finally
            {
                // Restores the shared clip's name, since other tests look it up.
                jeu.name = "Werewolf_Howl1";
                cache.SetValue(false);
                Hurlement.Volume.Value = volume;
                TransformationTests.Finir(p);
            }
        }

        [Fact]
        public void UnJoueurPasseEtRetireLaLaisse()
        {
            Player p = TransformationTests.Boire();
            Player q = Autre("Ragnar", p.transform.position + new Vector3(2f, 0f, 0f));
            LouveJoueur etat = p.GetComponent<LouveJoueur>();
            try
            {
                Player.m_localPlayer = q;
                // Acting as Ragnar, interacting with the she-wolf puts the leash on her and
                // records his ZDOID as her holder.
                Assert.True(q.Interact(p.gameObject, false, false));
                Assert.Equal(q.GetZDOID(), Tenant(p));
                // The she-wolf receives a message naming Ragnar, while the local HUD, now
                // Ragnar's, shows his own version with her name.
                Assert.Equal(Textes.T("laisse_passee_par", "Ragnar"), p.Recus.Last());
                Assert.Equal(Textes.T("tu_passes_laisse", p.GetPlayerName()), Messages.Last());
                // One frame lets the collar and rope visuals catch up with the new state.
                Moteur.Frame();
                Transform[] os = etat.Visuel.GetComponentsInChildren<Transform>(true);
                GameObject collier = os.Single(t => t.name == "Louve_Collier").gameObject;
                Assert.True(collier.activeSelf);
                MeshFilter corde = Object.FindObjectsOfType<MeshFilter>().Single(f => f.name == "Louve_Laisse");
                // Bout(i) averages six vertices starting at index i * 7 of the rope mesh and
                // offsets the result by the rope's position; group 0 must sit on the collar ring
                // and group 17 in the holder's right hand, both within 1 mm.
                Vector3 Bout(int i) => corde.transform.position + corde.sharedMesh.vertices.Skip(i * 7).Take(6).Aggregate(Vector3.zero, (a, b) => a + b) / 6f;
                Assert.InRange(Vector3.Distance(Bout(0), os.Single(t => t.name == "Louve_Anneau").position), 0f, 0.001f);
                Assert.InRange(Vector3.Distance(Bout(17), q.GetComponent<VisEquipment>().m_rightHand.position), 0f, 0.001f);

                // A second interaction by the same holder removes the leash.
                Assert.True(q.Interact(p.gameObject, false, false));
                Assert.True(Tenant(p).IsNone());
                Assert.Equal(Textes.T("laisse_retiree_par", "Ragnar"), p.Recus.Last());
                Assert.Equal(Textes.T("tu_retires_laisse", p.GetPlayerName()), Messages.Last());
                Moteur.Frame();
                Assert.False(collier.activeSelf);
                Assert.False(corde.gameObject.activeSelf);

                // A she-wolf cannot hold a leash: a human is out of her reach, another she-wolf tells her why.
                Player.m_localPlayer = p;
                // With the she-wolf local again, reaching for a human fails with the generic
                // "impossible" message.
                Assert.False(p.Interact(q.gameObject, false, false));
                Assert.Equal(Textes.T("impossible"), Messages.Last());
                q.GetSEMan().AddStatusEffect(Louve.Effet, true);
                // One second lets the effect just added turn Sigrid-less Ragnar into a she-wolf
                // before the second try.
                Moteur.Avancer(1f);
                Assert.False(p.Interact(q.gameObject, false, false));
                Assert.Equal(Textes.T("louve_sans_laisse"), Messages.Last());
                Assert.True(Tenant(q).IsNone());
            }
            finally
            {
                Quitter(p, q);
            }
        }

        [Fact]
        public void LaLouveTenueSuitSonTenant()
        {
            Player p = TransformationTests.Boire();
            Player q = Autre("Ragnar", p.transform.position + new Vector3(5f, 0f, 0f));
            float longueur = Louve.LongueurLaisse.Value;
            Vector3 depart = p.transform.position;
            // Her look direction is saved by reflection and put back in finally, together with her
            // position, because being led moves and turns her.
            Traverse regard = Traverse.Create(p).Field("m_lookDir");
            Vector3 avantRegard = regard.GetValue<Vector3>();
            string mene = Textes.T("laisse_mene", "Ragnar");
            float Ecart() => Vector3.Distance(p.transform.position, q.transform.position);
            void Placer(float x) => q.transform.position = p.transform.position + new Vector3(x, 0f, 0f);
            try
            {
                Player.m_localPlayer = q;
                q.Interact(p.gameObject, false, false);
                Player.m_localPlayer = p;

                // With no input of her own and the holder 5 m away, she runs and gets closer
                // within one frame.
                CorpsTests.Commandes(p, Vector3.zero);
                Moteur.Frame();
                Assert.True(p.IsRunning());
                Assert.True(Ecart() < 5f);
                Placer(2.5f);
                CorpsTests.Commandes(p, Vector3.zero);
                Moteur.Frame();
                // At 2.5 m she still closes in, but walking.
                Assert.False(p.IsRunning());
                Assert.True(Ecart() < 2.5f);
                Placer(1.5f);
                CorpsTests.Commandes(p, Vector3.zero);
                Moteur.Frame();
                // At 1.5 m she stays where she is.
                Assert.Equal(1.5f, Ecart(), 3);

                // Her own steering only brings a reminder, at most every 6 s.
                int rappels = Messages.Count(m => m == mene);
                CorpsTests.Commandes(p, Vector3.left);
                Moteur.Avancer(1f);
                CorpsTests.Commandes(p, Vector3.left);
                // The first steering gives a reminder, the second one, a second later, gives none.
                Assert.Equal(rappels + 1, Messages.Count(m => m == mene));
                Moteur.Avancer(5.5f);
                CorpsTests.Commandes(p, Vector3.left);
                // Another 5.5 s (6.5 s after the first reminder) allows exactly one more.
                Assert.Equal(rappels + 2, Messages.Count(m => m == mene));

                // Beyond the leash's length she cannot move away; a longer leash lets her.
                Placer(5f);
                // Ragnar is at +x, so moving left pulls her away from him.
                p.SetMoveDir(Vector3.left);
                Moteur.Frame();
                Assert.True(Ecart() < 5f);
                // Lengthening the leash to 8 m at once lets the same move widen the gap.
                Louve.LongueurLaisse.Value = 8f;
                float avant = Ecart();
                Moteur.Frame();
                Assert.True(Ecart() > avant);

                p.SetMoveDir(Vector3.zero);
                // With the holder teleported 30 m away, one frame later she stands 2 m from him on
                // the side she came from and is told she was dragged.
                q.TeleportTo(p.transform.position + new Vector3(30f, 0f, 0f), Quaternion.identity, false);
                Moteur.Frame();
                Assert.Equal(2f, Ecart(), 3);
                Assert.True(p.transform.position.x < q.transform.position.x);
                Assert.Equal(Textes.T("laisse_entraine"), Messages.Last());

                // A holder nobody can find lets go after 10 s.
                ZDOID id = q.GetZDOID();
                // Destroying the holder leaves his ZDOID on her record for 9.5 s; it is cleared
                // only after 10.5 s.
                Object.Destroy(q.gameObject);
                Moteur.Avancer(9.5f);
                Assert.Equal(id, Tenant(p));
                Moteur.Avancer(1f);
                Assert.True(Tenant(p).IsNone());
            }
            finally
            {
                Louve.LongueurLaisse.Value = longueur;
                p.transform.position = depart;
                regard.SetValue(avantRegard);
                Quitter(p, q);
            }
        }

        [Fact]
        public void LeSurvolDeLaLouveProposeLaLaisse()
        {
            Player p = TransformationTests.Boire();
            Player q = Autre("Ragnar", p.transform.position + Vector3.right);
            Player r = Autre("Sigrid", p.transform.position + Vector3.left);
            // Expected hover: the "survol_nom" line for the she-wolf, a newline, then the action,
            // all localized as the game shows it.
            string Survol(string action) => Localization.instance.Localize(Textes.T("survol_nom", p.GetPlayerName()) + "\n" + action);
            try
            {
                // Seen by herself, and for a plain player, the hover is just the name.
                Assert.Equal(p.GetPlayerName(), p.GetHoverText());
                Assert.Equal("Ragnar", q.GetHoverText());
                Player.m_localPlayer = q;
                // A possible holder is offered to put the leash on, with the [E] key shown.
                Assert.Equal(Survol(Textes.T("survol_passer")), p.GetHoverText());
                Assert.Contains("[E]", p.GetHoverText());
                q.Interact(p.gameObject, false, false);
                Assert.Equal(Survol(Textes.T("survol_retirer")), p.GetHoverText());
                Player.m_localPlayer = r;
                // A third player is told who holds her, and the holder's own hover stays his name.
                Assert.Equal(Survol(Textes.T("survol_tenue", "Ragnar")), p.GetHoverText());
                Assert.Equal("Ragnar", q.GetHoverText());
            }
            finally
            {
                Quitter(p, q, r);
            }
        }

        /// <summary>The glow's hue (its colour over its brightest channel), or null without glow.</summary>
        private static string Teinte(GameObject go)
        {
            // Returns null when nothing recorded an emission colour for this object.
            if (!MaterialMan.instance.Valeurs.TryGetValue((go, Emission), out var v)) return null;
            Color c = (Color)v.valeur;
            float m = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
            // Each channel over the brightest one, so brightness drops out; for example (0.5,
            // 0.11, 0.06) gives "1.00 0.22 0.12". Invariant culture keeps the decimal point in any
            // locale.
            return FormattableString.Invariant($"{c.r / m:0.00} {c.g / m:0.00} {c.b / m:0.00}");
        }

        [Fact]
        public void LInstinctFaitBrillerLesCreatures()
        {
            Player p = TransformationTests.Boire();
            float rayon = Louve.RayonInstinct.Value;
            // A 20 m radius covers every creature placed below, at 10 m ahead and up to 8 m aside.
            Louve.RayonInstinct.Value = 20f;
            Vector3 o = p.transform.position;
            Character Creer(string nom, float x) => Object.Instantiate(ZNetScene.instance.GetPrefab(nom), o + new Vector3(x, 0f, 10f), Quaternion.identity).GetComponent<Character>();
            // A hostile wild wolf, a cub made tamed, and a wolf moved into the Players faction.
            Character loup = Creer("Wolf", 0f), petit = Creer("Wolf_cub", 2f), neutre = Creer("Wolf", 4f);
            petit.SetTamed(true);
            neutre.m_faction = Character.Faction.Players;
            Player q = Autre("Ragnar", o + new Vector3(6f, 0f, 10f)), soeur = Autre("Sigrid", o + new Vector3(8f, 0f, 10f));
            soeur.GetSEMan().AddStatusEffect(Louve.Effet, true);
            try
            {
                Moteur.Avancer(1f);
                // After 1 s the wild wolf, the tamed cub with the human Ragnar, and the
                // Players-faction wolf get three different hues.
                Assert.Equal("1.00 0.22 0.12", Teinte(loup.gameObject));
                Assert.Equal("0.35 0.65 1.00", Teinte(petit.gameObject));
                Assert.Equal("0.35 0.65 1.00", Teinte(q.gameObject));
                Assert.Equal("1.00 0.72 0.25", Teinte(neutre.gameObject));
                Assert.True(soeur.GetComponent<LouveJoueur>().Transforme);
                // Another she-wolf and the she-wolf herself are never lit.
                Assert.Null(Teinte(soeur.gameObject));
                Assert.Null(Teinte(p.gameObject));

                // Moved 30 m away, past the 20 m radius, the wild wolf loses its glow; the cub
                // loses it once killed.
                loup.transform.position = o + new Vector3(0f, 0f, 30f);
                petit.Damage(new HitData { m_damage = { m_blunt = 1000f } });
                Moteur.Avancer(0.6f);
                Assert.Null(Teinte(loup.gameObject));
                Assert.Null(Teinte(petit.gameObject));
                Assert.NotNull(Teinte(neutre.gameObject));

                // Once she stops being the she-wolf, every glow is gone within half a second.
                p.GetSEMan().RemoveStatusEffect(Louve.Effet.NameHash());
                Moteur.Avancer(0.5f);
                Assert.Null(Teinte(q.gameObject));
                Assert.Null(Teinte(neutre.gameObject));
            }
            finally
            {
                Louve.RayonInstinct.Value = rayon;
                foreach (Character c in new[] { loup, petit, neutre }.Where(c => c)) Object.Destroy(c.gameObject);
                // Killing the cub leaves a ragdoll, also cleared here.
                foreach (Ragdoll d in Object.FindObjectsOfType<Ragdoll>()) Object.Destroy(d.gameObject);
                Quitter(p, q, soeur);
            }
        }
    }
}
