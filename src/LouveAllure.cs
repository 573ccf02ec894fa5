using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

namespace MelvoLin
{
    /// <summary>
    /// Adapte au corps du loup les paramètres d'animation que le jeu envoie pour le joueur :
    /// la vitesse d'avance est ramenée aux allures du loup, la vitesse de virage suit le lacet
    /// réel, et le déclencheur de saut est ignoré pour les loups suivis.
    /// </summary>
    public static class AllureLouve
    {
        // Bits de la posture partagée par le ZDO.
        public const int EnAir = 1;
        public const int EnEsquive = 2;
        public const int Affut = 4;

        private class Etat { public float Lacet, Temps, Virage; }

        // L'état de chaque loup suivi.
        private static readonly Dictionary<ZSyncAnimation, Etat> Louves = new Dictionary<ZSyncAnimation, Etat>();

        private static readonly int Avant = Animator.StringToHash("forward_speed");
        private static readonly int Tour = Animator.StringToHash("turn_speed");

        private static readonly AccessTools.FieldRef<Player, bool> Accroupie =
            AccessTools.FieldRefAccess<Player, bool>("m_crouchToggled");

        public static readonly int ClePose = "louve_pose".GetStableHashCode();

        public static void Suivre(ZSyncAnimation synchro)
        {
            // Seeding yaw and time now keeps the first turn sample from measuring against zero.
            if (synchro != null)
                Louves[synchro] = new Etat { Lacet = synchro.transform.eulerAngles.y, Temps = Time.time };
        }

        public static void Oublier(ZSyncAnimation synchro)
        {
            if (synchro != null)
                Louves.Remove(synchro);
        }

        /// <summary>
        /// Convertit la vitesse du jeu en vitesse pour l'arbre de mouvement du loup : le pas
        /// jusqu'à 2.4 m/s, un palier jusqu'à 4.2 m/s, puis une montée rapide vers le galop.
        /// </summary>
        public static float VitessePourLeLoup(float v)
        {
            // Zero and negative speeds are returned unchanged.
            if (v <= 0f) return v;
            // Walk band: 1.2 m/s gives 0.8, and 2.4 m/s gives 1.6.
            if (v <= 2.4f) return v / 2.4f * 1.6f;
            if (v <= 4.2f) return 1.6f;
            // The ramp spans exactly 1 m/s, so v - 4.2 is already the 0..1 blend. For example, 4.7
            // m/s gives 4.3.
            if (v < 5.2f) return Mathf.Lerp(1.6f, 7f, v - 4.2f);
            // From 5.2 m/s the value is never below 7, so 6 m/s still gives 7.
            return Mathf.Max(7f, v);
        }

        public static bool EnAffut(Player joueur)
        {
            return joueur != null
                && Accroupie(joueur)
                && !joueur.IsRunning()
                && !joueur.IsSwimming()
                && joueur.IsOnGround();
        }

        [HarmonyPatch(typeof(ZSyncAnimation), nameof(ZSyncAnimation.SetFloat), typeof(int), typeof(float))]
        public static class Allure_Parametres_Patch
        {
            public static void Prefix(ZSyncAnimation __instance, int hash, ref float value)
            {
                // Cheap checks come first: with no tracked wolf, or another parameter hash, no
                // dictionary lookup is done.
                if (Louves.Count == 0 || (hash != Avant && hash != Tour)
                                                     || !Louves.TryGetValue(__instance, out var etat))
                    return;

                if (hash == Avant)
                {
                    // Remapped before the game passes it on, so the wolf's movement tree only ever
                    // receives these wolf gait values for a tracked wolf.
                    value = VitessePourLeLoup(value);
                    return;
                }

                // Le virage est le lacet réel entre deux appels, lissé.
                float lacet = __instance.transform.eulerAngles.y;
                // Several calls in one frame share the same Time.time. The 0.0005 s floor skips
                // the division by near zero, and those calls reuse the last smoothed turn rate.
                float depuis = Time.time - etat.Temps;
                if (depuis > 0.0005f)
                {
                    // Degrees of yaw per second, turned into radians per second. DeltaAngle keeps
                    // the 359° to 1° wrap as a +2° step.
                    float brut = Mathf.DeltaAngle(etat.Lacet, lacet) / depuis * Mathf.Deg2Rad;
                    // The blend factor depends on elapsed time, so smoothing is the same at any
                    // frame rate. At 60 fps, 1 - e^(-0.1) is about 0.095 per call.
                    etat.Virage = Mathf.Lerp(etat.Virage, brut, 1f
                                                                    - Mathf.Exp(-depuis * 6f));
                    etat.Lacet = lacet;
                    etat.Temps = Time.time;
                }
                // Saturates at ±1.6, which is a smoothed turn of 2 rad/s.
                value = Mathf.Clamp(etat.Virage * 0.8f, -1.6f, 1.6f);
            }
        }

        // Le déclencheur de saut du jeu n'est pas transmis au loup.
        [HarmonyPatch(typeof(ZSyncAnimation), nameof(ZSyncAnimation.SetTrigger), typeof(string))]
        public static class Allure_Saut_Patch
        {
            public static bool Prefix(ZSyncAnimation __instance, string name)
            {
                // Returning false skips the game's SetTrigger. This happens only for the "jump"
                // trigger on a tracked wolf; every other trigger and animator passes through.
                return Louves.Count == 0 || name != "jump" || !Louves.ContainsKey(__instance);
            }
        }

        /// <summary>
        /// Une louve dont l'accroupissement est activé compte comme accroupie.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.IsCrouching))]
        public static class Allure_Affut_Patch
        {
            public static void Postfix(Player __instance, ref bool __result)
            {
                // Only widens the result to true. A crouch the game already reports is never
                // cleared, and non-wolves are untouched.
                if (!__result && Accroupie(__instance) && Louve.EstLouve(__instance))
                    __result = true;
            }
        }
    }

    /// <summary>
    /// Les postures du loup affichées sur le modèle visible : affût (corps tassé, cou et tête
    /// inclinés), saut et esquive (une phase du galop posée image par image), penché pendant
    /// l'esquive. Le joueur local publie sa posture dans le ZDO, les autres la lisent.
    /// </summary>
    public class AllureVisuelle : MonoBehaviour
    {
        public int Pose { get; private set; }

        /// <summary>
        /// Vitesse du joueur mesurée d'une image à l'autre, bornée et lissée.
        /// </summary>
        public Vector3 Vitesse { get; private set; }

        private const float DebutDetente = 0.506f;
        private const float FinDetente = 1.125f;
        private const float DureeEsquive = 0.38f;

        private Player joueur;
        private ZNetView nview;
        private Transform cou, tete;
        private Vector3 repos;
        private Quaternion rotationRepos;
        private Vector3 dernierePosition;
        private float dernierSol;

        /// <summary>Grandeur demandée, atteinte progressivement.</summary>
        public float Grandeur = 1f;
        private float grandeurLisse = 1f;

        private float affut, avancement, poids, penche, debutEsquive = -99f;
        private int poseAvant;
        private PlayableGraph graphe;
        private AnimationPlayableOutput sortie;
        private AnimationClipPlayable galop;
        private float dureeGalop;

        public void Demarrer(Player louve)
        {
            joueur = louve;
            nview = louve.GetComponent<ZNetView>();
            repos = transform.localScale;
            rotationRepos = transform.localRotation;
            dernierePosition = louve.transform.position;
            dernierSol = Time.time;

            var articulations = GetComponentsInChildren<Transform>(true);
            cou = articulations.FirstOrDefault(t => t.name == "Neck");
            tete = articulations.FirstOrDefault(t => t.name == "Head");

            try
            {
                var animateur = GetComponentInChildren<Animator>(true);
                var clipGalop = animateur != null && animateur.runtimeAnimatorController != null
                    ? animateur.runtimeAnimatorController.animationClips.FirstOrDefault(
                          c => c != null && c.name == "C_Run")
                    : null;
                // Without a "C_Run" clip the graph is never created, and Update stops after the
                // pose bookkeeping.
                if (clipGalop == null) return;

                graphe = PlayableGraph.Create("LouveDetente");
                graphe.SetTimeUpdateMode(DirectorUpdateMode.GameTime);
                sortie = AnimationPlayableOutput.Create(graphe, "Louve", animateur);
                galop = AnimationClipPlayable.Create(graphe, clipGalop);
                galop.SetApplyFootIK(false);
                // Speed 0 keeps the clip frozen at whatever time Update sets.
                galop.SetSpeed(0);          // le temps est posé image après image, la vitesse ne joue pas
                sortie.SetSourcePlayable(galop);
                // Starts at weight 0 so the graph does not override the Animator until a jump or
                // dodge.
                sortie.SetWeight(0f);
                dureeGalop = clipGalop.length;
                graphe.Play();
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[{Hote.Nom}] Détente de la louve impossible : {ex.Message}");
                // A graph left half-built is destroyed so OnDestroy does not keep a stray one.
                if (graphe.IsValid()) graphe.Destroy();
            }
        }

        private void OnDestroy()
        {
            if (graphe.IsValid()) graphe.Destroy();
        }

        private void Update()
        {
            if (joueur == null) return;
            // Floor on dt so a zero-length frame cannot divide by zero.
            float dt = Mathf.Max(Time.deltaTime, 0.0001f);
            var position = joueur.transform.position;
            var vitesse = (position - dernierePosition) / dt;
            dernierePosition = position;
            // Samples of 50 m/s or more are dropped, so a teleport or respawn jump does not spike
            // the smoothed velocity.
            if (vitesse.sqrMagnitude < 2500f)
                Vitesse = Vector3.Lerp(Vitesse, vitesse, 1f - Mathf.Exp(-dt * 14f));

            var zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
            if (joueur == Player.m_localPlayer)
            {
                var louve = Louve.Etat(joueur);
                bool esquive = louve != null && louve.EnEsquive;
                if (joueur.IsOnGround() || joueur.IsSwimming() || joueur.IsAttached())
                    dernierSol = Time.time;
                // The 0.08 s grace keeps short ground losses on slopes from flashing the airborne
                // pose. A dodge never counts as airborne.
                bool air = !esquive && Time.time - dernierSol > 0.08f;
                Pose = (air ? AllureLouve.EnAir : 0) | (esquive ? AllureLouve.EnEsquive : 0)
                                                    | (AllureLouve.EnAffut(joueur) ? AllureLouve.Affut : 0);
                // The ZDO is written only when the pose changes, not every frame.
                if (zdo != null && zdo.GetInt(AllureLouve.ClePose) != Pose)
                    zdo.Set(AllureLouve.ClePose, Pose);
            }
            else
            {
                // Remote players only read the pose. A missing ZDO counts as no pose.
                Pose = zdo != null ? zdo.GetInt(AllureLouve.ClePose) : 0;
            }

            bool enEsquive = (Pose & AllureLouve.EnEsquive) != 0;
            bool enair = (Pose & AllureLouve.EnAir) != 0;
            // The dodge clock starts on the rising edge only, so holding the dodge does not
            // restart it.
            if (enEsquive && (poseAvant & AllureLouve.EnEsquive) == 0)
                debutEsquive = Time.time;
            // Au décollage, la phase part du début si le loup monte, du milieu sinon.
            if (enair && (poseAvant & AllureLouve.EnAir) == 0 && !enEsquive)
                avancement = Vitesse.y > 0.5f ? 0f : 0.5f;
            poseAvant = Pose;

            if (enEsquive)
                avancement = Mathf.Clamp01((Time.time - debutEsquive) / DureeEsquive);
            else if (enair)
                avancement = Mathf.MoveTowards(avancement,
                                               0.5f - 0.5f * Mathf.Clamp(Vitesse.y / 6f, -1f, 1f), dt * 4f);

            bool aller = enEsquive || enair;
            // The pose blends in over 0.07 s and out over 0.16 s.
            poids = Mathf.MoveTowards(poids, aller ? 1f : 0f, dt / (aller ? 0.07f : 0.16f));

            // Without the gallop graph, pose state is still kept up to date, but nothing is posed.
            if (!graphe.IsValid()) return;
            if (poids > 0f)
            {
                // Phase 0..1 maps to 0.506..1.125 of the clip and wraps past 1. For example, phase
                // 1 lands at 0.125 of the clip length.
                float temps = Mathf.Repeat(Mathf.Lerp(DebutDetente, FinDetente, avancement), 1f) * dureeGalop;
                galop.SetTime(temps); galop.SetTime(temps);
            }
            sortie.SetWeight(Mathf.SmoothStep(0f, 1f, poids));
        }

        private void LateUpdate()
        {
            if (joueur == null) return;
            // The local player computes crouch directly; others use the shared Affut bit.
            bool affut = joueur == Player.m_localPlayer
                ? AllureLouve.EnAffut(joueur)
                : (Pose & AllureLouve.Affut) != 0;
            // Crouch blends fully in or out in 0.25 s.
            this.affut = Mathf.MoveTowards(this.affut, affut ? 1f : 0f, Time.deltaTime * 4f);
            // Size changes by at most 0.8 per second.
            grandeurLisse = Mathf.MoveTowards(grandeurLisse, Grandeur, Time.deltaTime * 0.8f);
            float affutLisse = Mathf.SmoothStep(0f, 1f, this.affut);

            // À l'affût, le corps est plus bas et un peu plus long.
            transform.localScale = Vector3.Scale(repos, new Vector3(
                1f,
                1f - 0.16f * affutLisse,
                1f + 0.04f * affutLisse)) * grandeurLisse;

            // Penché vers la vitesse latérale pendant l'esquive.
            float vers = (Pose & AllureLouve.EnEsquive) != 0
                ? Mathf.Clamp(joueur.transform.InverseTransformDirection(Vitesse).x / 7f, -1f, 1f) : 0f;
            // Lateral speed of 7 m/s gives the full 16° roll. The roll clears at 7 units per
            // second once the dodge ends.
            penche = Mathf.MoveTowards(penche, vers, Time.deltaTime * 7f);
            // Near zero, the exact rest rotation is restored so no tiny roll drifts.
            transform.localRotation = Mathf.Abs(penche) > 0.001f
                ? rotationRepos * Quaternion.Euler(0f, 0f, -16f * penche)
                : rotationRepos;

            if (affutLisse <= 0.001f) return;

            // Cou baissé et tête relevée à l'affût, posés après l'Animator.
            var axe = joueur.transform.right;
            if (cou != null)
                cou.rotation = Quaternion.AngleAxis(26f * affutLisse, axe) * cou.rotation;
            if (tete != null)
                tete.rotation = Quaternion.AngleAxis(-16f * affutLisse, axe) * tete.rotation;
        }
    }
}
