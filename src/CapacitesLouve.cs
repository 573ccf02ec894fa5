using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace MelvoLin
{
    // ===================================================================
    //  La Louve — pouvoirs acquis par niveaux
    //
    //  A 15, le cri de Hati repousse au loin ; a 35, Geri et Freki ;
    //  a 50, la ruee du Bifrost ; a 80, Ragnarok ; a 100, Fenrir.
    //  A 5, elle flaire les betes blessees ; a 20, ses coups brulent ;
    //  a 30, elle bondit plus loin ; a 40, immobile, elle se fond aux
    //  herbes ; a 45, elle se soigne mieux la nuit ; a 65, ses loups
    //  apprivoises frappent plus fort ; a 75, chaque mise a mort la
    //  soigne ; a 85, son pelage attenue les coups.
    // ===================================================================

    static class CapacitesLouve
    {
        /// <summary>
        /// One hotkey power: the skill level that unlocks it, its config key suffix, default key,
        /// base cooldown in seconds, and whether it is playable.
        /// </summary>
        public class Pouvoir
        {
            public int Niveau;
            public string Cle;
            public KeyCode Defaut;
            public float Recharge = 300f;
            public bool Code = true;       // faux : pas encore en jeu
            public ConfigEntry<KeyCode> Touche;
        }

        // Dans l'ordre de la liste et des touches 1-2-3-4-5-6.
        public static readonly Pouvoir[] Pouvoirs = new Pouvoir[]
        {
            new Pouvoir { Niveau = 15,  Cle = "Hati",     Defaut = KeyCode.Alpha1 },
            new Pouvoir { Niveau = 35,  Cle = "GeriFreki", Defaut = KeyCode.Alpha2 },
            new Pouvoir { Niveau = 50,  Cle = "Bifrost",  Defaut = KeyCode.Alpha3 },
            new Pouvoir { Niveau = 60,  Cle = "Gleipnir", Defaut = KeyCode.Alpha4, Code = false },
            new Pouvoir { Niveau = 80,  Cle = "Ragnarok", Defaut = KeyCode.Alpha5 },
            new Pouvoir { Niveau = 100, Cle = "Fenrir",   Defaut = KeyCode.Alpha6, Recharge = 600f },
        };

        // Les degres ou il y a quelque chose a acquerir (bonds, pouvoirs).
        public static readonly HashSet<int> EnJeu = new HashSet<int>
            { 5, 10, 15, 20, 25, 30, 35, 40, 45, 50, 65, 75, 80, 85, 100 };

        /// <summary>
        /// Per power level, the Time.time at which that power can be cast again; a missing key
        /// means it has never been cast and is ready.
        /// </summary>
        static readonly Dictionary<int, float> pretA = new Dictionary<int, float>();

        // Ce qui se passe a retardement (le cri de Hati, Bifrost, Ragnarok).
        static readonly List<KeyValuePair<float, Action>> aFaire = new List<KeyValuePair<float, Action>>();

        public static void Configurer(ConfigFile config)
        {
            // Display names follow the order of Pouvoirs; index i here must match Pouvoirs[i], so
            // a reordered array needs both name arrays reordered too.
            string[] nom = { "Hati's howl", "Geri and Freki", "Bifröst rush",
                "Gleipnir's chains", "Ragnarök howl", "Fenrir unbound" };
            string[] nomFr = { "Hurlement de Hati", "Geri et Freki", "Ruée du Bifröst",
                "Chaînes de Gleipnir", "Hurlement du Ragnarök", "Fenrir déchaîné" };

            for (int i = 0; i < Pouvoirs.Length; i++)
            {
                // The config entry name is "Touche" plus the power key, e.g. "ToucheHati";
                // renaming Cle silently loses the player's saved binding.
                Pouvoirs[i].Touche = config.Bind("Louve", "Touche" + Pouvoirs[i].Cle, Pouvoirs[i].Defaut,
                    "Key that casts the she-wolf's power \"" + nom[i] + "\" (level " + Pouvoirs[i].Niveau + ").\n"
                    + "Touche qui lance le pouvoir « " + nomFr[i] + " » de la louve (niveau " + Pouvoirs[i].Niveau + ").");
            }
            // Range 0 to 10; at 0 every cooldown becomes zero, e.g. Fenrir's 600 s times 0.1 gives
            // 60 s.
            FacteurRecharge = config.Bind("Louve", "FacteurRechargePouvoirs", 1f,
                new ConfigDescription("Multiplier for the powers' cooldowns (0.1 = ten times shorter, for tests).\n"
                    + "Multiplicateur des temps de recharge des pouvoirs (0,1 = dix fois plus courts, pour les essais).",
                    new AcceptableValueRange<float>(0f, 10f)));

            Metamorphose.Configurer(config);

            // Reglages d'une version anterieure : l'ancien bonus de degats
            // par defaut est ramene a 1,2.
            if (Louve.VersionReglages != null && Louve.VersionReglages.Value < 3)
            {
                // Only a value still equal to the old default is changed, so a bonus the player
                // set by hand is kept; the version is then raised so this runs once.
                if (Mathf.Approximately(Louve.BoostDegats.Value, Louve.BoostDegatsAncien)) Louve.BoostDegats.Value = Louve.BoostDegatsDefaut;
                Louve.VersionReglages.Value = 3;
            }
        }

        // Les betes blessees deja marquees de lucioles.
        static readonly Dictionary<Character, GameObject> pistes = new Dictionary<Character, GameObject>();

        // Ceux qu'un cri a fait fuir : jusqu'a quand, et loin d'ou.
        static readonly Dictionary<Character, KeyValuePair<float, Vector3>> effrayes
            = new Dictionary<Character, KeyValuePair<float, Vector3>>();

        // Ce que la ruee du Bifrost a deja frappe.
        static readonly HashSet<Character> mordus = new HashSet<Character>();

        /// <summary>
        /// Effect end times in Time.time seconds; -1 means inactive, and Oublier resets them all to
        /// -1.
        /// </summary>
        static float finFenrir = -1f;
        static float finRagnarok = -1f;
        static float finRuee = -1f;
        /// <summary>
        /// Time the player started standing still in stealth, or -1 when not; drives the arming
        /// delay of the empowered first strike.
        /// </summary>
        static float voileDepuis = -1f;
        /// <summary>
        /// The next strong hit is doubled while Time.time is below this; consumed by the first such
        /// hit.
        /// </summary>
        static float voileArmeJusqua = -1f;
        public static ConfigEntry<float> FacteurRecharge;

        // Duree de Fenrir et de Ragnarok, repit entre deux chancellements
        // et portee de ses loups.
        public const float RepitEclat = 20f;

        // Jusqu'a quand chaque bete est a l'abri d'un nouveau chancellement.
        static readonly Dictionary<Character, float> chancelantJusqua = new Dictionary<Character, float>();

        /// <summary>
        /// Derived from end times, so an active effect needs no per-frame bookkeeping beyond this
        /// comparison.
        /// </summary>
        static bool FenrirActif => Time.time < finFenrir;
        static bool RagnarokActif => Time.time < finRagnarok;

        public static bool EstPouvoir(int niveau)
        {
            return Pouvoirs.Any(p => p.Niveau == niveau);
        }

        public static Pouvoir Trouver(int niveau)
        {
            return Pouvoirs.FirstOrDefault(p => p.Niveau == niveau);
        }

        /// <summary>
        /// Seconds left before the power at this level is ready; never negative, 0 when never cast.
        /// </summary>
        public static float Attente(int niveau)
        {
            float jusqua;
            return pretA.TryGetValue(niveau, out jusqua) ? Mathf.Max(0f, jusqua - Time.time) : 0f;
        }

        /// <summary>
        /// A negative factor is clamped to 0, and a missing config falls back to 1, e.g. 300 s base
        /// at factor 0.5 gives 150 s.
        /// </summary>
        public static float Recharge(Pouvoir p)
        {
            return p.Recharge * Mathf.Max(0f, FacteurRecharge != null ? FacteurRecharge.Value : 1f);
        }

        // Une touche de 1 a 8 correspond a un raccourci de la barre (et aux
        // boutons de la manette) ; sinon 0.
        public static int Raccourci(Pouvoir p)
        {
            var touche = p.Touche != null ? p.Touche.Value : KeyCode.None;
            // Only Alpha1..Alpha8 map to hotbar slots; e.g. Alpha3 gives 3, any other key gives 0.
            if (touche < KeyCode.Alpha1 || touche > KeyCode.Alpha8) return 0;
            return (int)touche - (int)KeyCode.Alpha1 + 1;
        }

        public static string NomTouche(Pouvoir p)
        {
            int n = Raccourci(p);
            if (n > 0) return n.ToString();
            // Slot keys show as their digit; other keys show the KeyCode name, and an unbound
            // power shows an empty string.
            return p.Touche != null ? p.Touche.Value.ToString() : "";
        }

        static bool Appuyee(Pouvoir p)
        {
            if (p.Touche == null || p.Touche.Value == KeyCode.None) return false;
            if (Input.GetKeyDown(p.Touche.Value)) return true;
            int r = Raccourci(p);
            // A power bound to a digit key also fires from the matching hotbar button, which is
            // how a gamepad reaches it.
            return r > 0 && ZInput.GetButtonDown("Hotbar" + r);
        }

        static void PlusTard(float delai, Action action)
        {
            // Queued with an absolute due time; run and removed by Suivre, and dropped unrun by
            // Oublier.
            aFaire.Add(new KeyValuePair<float, Action>(Time.time + delai, action));
        }

        // ---------------- tenue: appele chaque image par la louve --------

        public static void Suivre(Player joueur, float dt)
        {
            // Any exception is logged and swallowed so one bad frame does not stop the per-frame
            // updates.
            try
            {
                int n = CompetenceLoup.NiveauDe(joueur);

                // Ce qu'on devait faire apres un instant.
                for (int i = aFaire.Count - 1; i >= 0; i--)
                {
                    if (Time.time >= aFaire[i].Key)
                    {
                        var action = aFaire[i].Value;
                        aFaire.RemoveAt(i);
                        action();
                    }
                }

                // Les pouvoirs se lancent avec leur touche, quand l'entree est libre.
                if (ArbreLouve.EntreeLibre())
                {
                    foreach (var p in Pouvoirs) if (Appuyee(p)) Lancer(joueur, n, p);
                }

                // Stat tuning runs every 0.25 s instead of every frame; the scent scan runs every
                // 0.5 s and only from level 5.
                if (Time.time >= prochainReglage)
                {
                    prochainReglage = Time.time + 0.25f;
                    Regler(joueur, n);
                }

                if (n >= 5 && Time.time >= prochainFlair)
                {
                    prochainFlair = Time.time + 0.5f;
                    Flairer(joueur, n);
                }

                if (Time.time < finRuee)
                {
                    Traverser(joueur);
                }

                if (FenrirActif && Time.time >= prochaineOndeFenrir)
                {
                    prochaineOndeFenrir = Time.time + 1.2f;
                    MagieLouve.Etincelles(joueur.GetCenterPoint(), Marques.Couleur(n),
                        14, 3f, 1f, 0.09f, 0.4f);
                }

                // finFenrir stays positive after expiry until this runs once, so the end effect
                // plays exactly once per cast.
                if (finFenrir > 0f && !FenrirActif)
                {
                    finFenrir = -1f;
                    MagieLouve.Lancer(joueur, Sorte.FenrirFin, joueur.transform.position, joueur.transform.forward);
                }
            }
            catch (Exception exn)
            {
                Debug.LogWarning("[" + Hote.Nom + "] Capacités de la louve : " + exn.Message);
            }
        }

        static float prochainReglage;
        static float prochainFlair;
        static float prochaineRune;
        static float prochainBouclier;
        static float prochaineOndeFenrir;

        // A 40, apres 1,2 s a l'affut, son prochain coup est arme pour 1,5 s,
        // et elle se fait plus discrete tant qu'elle reste a l'affut.
        static void Regler(Player joueur, int n)
        {
            // Stealth counts only from level 40; leaving it resets the timer, so the 1.2 s wait
            // starts over each time.
            bool sansBruit = n >= 40 && AllureLouve.EnAffut(joueur);
            if (sansBruit)
            {
                if (voileDepuis < 0f) voileDepuis = Time.time;
                // Refreshed every tick while hiding, so the strike stays armed until 1.5 s after
                // stealth ends, e.g. hiding 1.2 s then attacking 1 s later still doubles.
                if (Time.time - voileDepuis >= 1.2f) voileArmeJusqua = Time.time + 1.5f;
            }
            else voileDepuis = -1f;

            var effet = Louve.Effet != null ? joueur.GetSEMan().GetStatusEffect(Louve.Effet.NameHash()) as SE_Stats : null;
            if (effet != null)
            {
                // L'endurance tient plus longtemps a la course a partir de 10.
                effet.m_runStaminaDrainModifier = n >= 10 ? -0.65f : -0.5f;
                // A 45, la nuit elle se soigne une fois et demie plus vite.
                effet.m_healthRegenMultiplier = (n >= 45 && EnvMan.IsNight()) ? 1.5f : 1f;
                // A 40, se faufiler ne lui coute plus d'endurance.
                effet.m_sneakStaminaUseModifier = n >= 40 ? -1f : 0f;
                effet.m_stealthModifier = sansBruit ? -0.8f : 0f;
                effet.m_noiseModifier = sansBruit ? -0.8f : 0f;
                // Always the Niflheim list, so frost immunity applies at every level through this
                // effect.
                effet.m_mods = Fourrure(true);
            }
            // Wet is removed on every tick, so the wolf never keeps that status.
            joueur.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectWet, true);
        }

        public static List<HitData.DamageModPair> Fourrure(bool niflheim)
        {
            return niflheim ? FourrureDeNiflheim : FourrureDeLouve;
        }

        static readonly List<HitData.DamageModPair> FourrureDeLouve = new List<HitData.DamageModPair>
        {
            new HitData.DamageModPair { m_type = HitData.DamageType.Frost, m_modifier = HitData.DamageModifier.Resistant }
        };
        static readonly List<HitData.DamageModPair> FourrureDeNiflheim = new List<HitData.DamageModPair>
        {
            new HitData.DamageModPair { m_type = HitData.DamageType.Frost, m_modifier = HitData.DamageModifier.Immune }
        };

        // La pisteuse : les creatures blessees a moins de 30 m portent des
        // lucioles tant qu'elles restent blessees, vivantes et assez proches.
        static void Flairer(Player joueur, int n)
        {
            Vector3 ici = joueur.transform.position;
            foreach (var c in Character.GetAllCharacters())
            {
                if (c == null || c == joueur || c.IsPlayer() || c.IsTamed() || c.IsDead()) continue;
                if (pistes.ContainsKey(c)) continue;
                // A creature counts as wounded below 98% health; the small margin ignores rounding
                // near full health.
                if (c.GetHealth() >= c.GetMaxHealth() * 0.98f) continue;
                if ((c.transform.position - ici).sqrMagnitude > 30f * 30f) continue;

                pistes[c] = MagieLouve.Lucioles(c, Marques.Couleur(n));
            }

            foreach (var c in pistes.Keys.ToList())
            {
                // Removal uses 1200 (about 34.6 m squared) against 900 for adding, so a creature
                // at the 30 m edge does not flicker its lights on and off.
                if (c == null || c.IsDead() || c.GetHealth() >= c.GetMaxHealth() * 0.98f
                    || (c.transform.position - ici).sqrMagnitude > 1200f)
                {
                    if (pistes[c] != null) UnityEngine.Object.Destroy(pistes[c]);
                    pistes.Remove(c);
                }
            }
        }

        // ---------------- les lancers ------------------------------------

        static void Lancer(Player joueur, int n, Pouvoir p)
        {
            // Casting is refused while dead, attacking or staggered; the cooldown is not started
            // in that case.
            if (n < p.Niveau || joueur.IsDead() || joueur.InAttack() || joueur.IsStaggering())
                return;

            // Pouvoir pas encore en jeu.
            if (!p.Code)
            {
                joueur.Message(MessageHud.MessageType.Center, Textes.T("pouvoir_inactif"));
                return;
            }

            float attente = Attente(p.Niveau);
            if (attente > 0f)
            {
                joueur.Message(MessageHud.MessageType.Center,
                    Textes.T("pouvoir_pas_pret", Mathf.CeilToInt(attente)));
                return;
            }
            var etat = Louve.Etat(joueur);
            if (etat == null) return;

            // The cooldown starts before the effect runs, so a later failure in the effect still
            // spends it.
            pretA[p.Niveau] = Time.time + Recharge(p);
            joueur.Message(MessageHud.MessageType.Center, Textes.T("cap_" + p.Niveau + "_nom"));

            switch (p.Niveau)
            {
                case 15: // le cri de Hati : ce qui est proche est repousse
                    etat.Hurler();
                    // Push and visual are delayed 0.45 s so they land after the howl starts.
                    PlusTard(0.45f, () =>
                    {
                        MagieLouve.Lancer(joueur, Sorte.Hati, joueur.transform.position, joueur.transform.forward);
                        Repousser(joueur, 12f, 110f, 6f);
                    });
                    break;

                case 35: // Geri et Freki : les esprits invoques
                    etat.Hurler();
                    PlusTard(0.5f, () => EspritsLouve.Invoquer(joueur, n));
                    break;

                case 50: // Bifrost : une ruee droit devant
                {
                    // Flattened look direction; when looking nearly straight up or down it falls
                    // back to the body's forward to avoid a zero vector.
                    Vector3 dir = joueur.GetLookDir(); dir.y = 0f;
                    dir = dir.sqrMagnitude > 0.01f ? dir.normalized : joueur.transform.forward;
                    joueur.transform.rotation = Quaternion.LookRotation(dir);
                    etat.Ruer(dir, 0.34f, 10f);

                    finRuee = Time.time + 0.34f;
                    // Clearing the hit set lets each enemy be struck once per rush, not once ever.
                    mordus.Clear();
                    MagieLouve.Lancer(joueur, Sorte.BifrostDepart, joueur.transform.position, dir);
                    PlusTard(0.34f, () =>
                        MagieLouve.Lancer(joueur, Sorte.BifrostArrivee, joueur.transform.position, dir));
                    break;
                }

                case 80: // Ragnarok : les coups pesent plus lourd
                    etat.Hurler();
                    finRagnarok = Time.time + RepitEclat;
                    PlusTard(0.45f, () => MagieLouve.Lancer(joueur, Sorte.Ragnarok, joueur.transform.position, joueur.transform.forward));
                    break;

                case 100: // Fenrir : coups plus lourds et cri qui repousse
                    etat.Hurler();
                    finFenrir = Time.time + RepitEclat;
                    prochaineOndeFenrir = Time.time + 1f;
                    MagieLouve.Lancer(joueur, Sorte.Fenrir, joueur.transform.position, joueur.transform.forward);
                    Repousser(joueur, 8f, 60f, 5f);
                    break;

            }
        }

        // Ce que frappe la ruee du Bifrost au passage : a mi-hauteur
        // du corps, pas aux pieds.
        static void Traverser(Player joueur)
        {
            Vector3 centre = joueur.GetCenterPoint();
            foreach (var c in Character.GetAllCharacters().ToList())
            {
                if (c == null || c == joueur || c.IsDead() || mordus.Contains(c)) continue;
                if (!BaseAI.IsEnemy(joueur, c)) continue;
                // Range is measured between body centres and grows with the target's radius, so
                // large creatures are hit from farther away.
                if (Vector3.Distance(c.GetCenterPoint(), centre) > 1.7f + c.GetRadius()) continue;

                mordus.Add(c);

                Vector3 dir = joueur.transform.forward;
                var hit = new HitData
                {
                    m_point = c.GetCenterPoint(),
                    m_dir = dir,
                    m_pushForce = 45f,
                    m_staggerMultiplier = 2f
                };
                hit.m_damage.m_pierce = Louve.DegatsPerforants.Value;
                hit.m_damage.m_slash = Louve.DegatsTranchants.Value;
                // Damage boost is clamped to at least 0.1 then raised by a fifth, e.g. boost 1.2
                // gives a 1.44 multiplier.
                hit.ApplyModifier(Mathf.Max(0.1f, Louve.BoostDegats.Value) * 1.2f);
                hit.SetAttacker(joueur);
                c.Damage(hit);
            }
        }

        // A partir de 30, elle saute plus loin.
        public static float FacteurBond(Player joueur)
        {
            return CompetenceLoup.NiveauDe(joueur) >= 30 ? 1.5f : 1f;
        }

        // A partir de 30, a l'arrivee d'un bond, les ennemis tout proches
        // chancellent (pas les boss).
        public static void Bond(Player joueur, float duree)
        {
            if (CompetenceLoup.NiveauDe(joueur) < 30) return;

            MagieLouve.Lancer(joueur, Sorte.BondDepart, joueur.transform.position, joueur.transform.forward);
            PlusTard(duree, () =>
            {
                MagieLouve.Lancer(joueur, Sorte.BondArrivee, joueur.transform.position, joueur.transform.forward);
                foreach (var c in Character.GetAllCharacters().ToList())
                {
                    if (c == null || c == joueur || c.IsDead() || c.IsBoss()
                        || !BaseAI.IsEnemy(joueur, c)) continue;
                    // Reach is 2.2 m plus the target's radius, measured from the landing point
                    // when the delayed action runs.
                    if (Vector3.Distance(c.transform.position, joueur.transform.position) > 2.2f + c.GetRadius()) continue;

                    // Chaque bete ne chancelle qu'une fois par repit.
                    float jusqua;
                    if (chancelantJusqua.TryGetValue(c, out jusqua) && Time.time < jusqua) continue;
                    // RepitEclat (20 s) doubles as the per-creature stagger immunity.
                    chancelantJusqua[c] = Time.time + RepitEclat;
                    c.Stagger((c.transform.position - joueur.transform.position).normalized);
                }

                // Dead or destroyed creatures are pruned here, so the dictionary does not keep
                // them.
                foreach (var clef in chancelantJusqua.Keys.Where(k => k == null || k.IsDead()).ToList())
                    chancelantJusqua.Remove(clef);
            });
        }

        // ---------------- remise a zero ----------------------------------

        // Tout s'arrete : effets en cours, actions a venir, lucioles.
        public static void Oublier()
        {
            voileArmeJusqua = voileDepuis = finRuee = finRagnarok = finFenrir = -1f;
            aFaire.Clear();
            foreach (var v in pistes.Values) if (v != null) UnityEngine.Object.Destroy(v);
            pistes.Clear();
        }

        // "Repousser" : ce qui est a portee est projete et chancelle ; sauf
        // les boss, ils fuient ensuite l'endroit du cri pendant "fuite" s.
        static void Repousser(Player joueur, float rayon, float force, float fuite)
        {
            foreach (var c in Character.GetAllCharacters().ToList())
            {
                if (c == null || c == joueur || c.IsPlayer() || c.IsTamed() || c.IsDead()) continue;
                Vector3 ecart = c.transform.position - joueur.transform.position;
                // Full 3D distance is used for range, then the height is dropped so the push is
                // horizontal.
                if (ecart.magnitude > rayon) continue;

                ecart.y = 0f;
                var dir = ecart.sqrMagnitude > 0.01f ? ecart.normalized : joueur.transform.forward;

                var coup = new HitData
                {
                    m_point = c.GetCenterPoint(),
                    m_dir = dir,
                    m_pushForce = force,
                    m_staggerMultiplier = 4f
                };
                // A token hit is needed so the game applies push force and stagger.
                coup.m_damage.m_spirit = 1f;   // ne blesse pas, ou si peu
                coup.SetAttacker(joueur);
                c.Damage(coup);
                c.Stagger(dir);

                if (fuite > 0f && !c.IsBoss())
                    effrayes[c] = new KeyValuePair<float, Vector3>(Time.time + fuite, joueur.transform.position);
            }
        }

        // ---------------- la fuite ---------------------------------------

        // Ceux qu'un cri a effrayes fuient l'endroit d'ou il est parti
        // tant que dure leur peur.
        [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
        public static class Capacites_Effroi_Patch
        {
            static readonly AccessTools.FieldRef<BaseAI, Character> Bete = AccessTools.FieldRefAccess<BaseAI, Character>("m_character");
            static readonly AccessTools.FieldRef<BaseAI, ZNetView> Vue = AccessTools.FieldRefAccess<BaseAI, ZNetView>("m_nview");
            static readonly Func<BaseAI, float, Vector3, bool> Fuir =
                AccessTools.MethodDelegate<Func<BaseAI, float, Vector3, bool>>(
                    AccessTools.Method(typeof(BaseAI), "Flee"), null, true);

            public static bool Prefix(MonsterAI __instance, float dt, ref bool __result)
            {
                // Fast exit keeps the per-creature AI cost low when nobody is frightened.
                if (effrayes.Count == 0) return true;
                var c = Bete(__instance);
                KeyValuePair<float, Vector3> peur;
                if (c == null || !effrayes.TryGetValue(c, out peur)) return true;
                if (Time.time > peur.Key || c.IsDead()) { effrayes.Remove(c); return true; }

                var nv = Vue(__instance);
                // Only the network owner of the creature steers it; elsewhere normal AI runs.
                if (nv == null || !nv.IsValid() || !nv.IsOwner()) return true;

                Fuir(__instance, dt, peur.Value);
                // Skips the original UpdateAI for this tick, so fleeing fully replaces the
                // creature's own behaviour.
                __result = true;
                return false;
            }
        }

        // Les coups donnes et recus par la louve.
        [HarmonyPatch(typeof(Character), "Damage")]
        public static class Capacites_Coup_Patch
        {
            /// <summary>
            /// Priority 200 orders this prefix relative to other patches on Character.Damage.
            /// </summary>
            [HarmonyPriority(200)]
            public static void Prefix(Character __instance, HitData hit)
            {
                Player joueur = Player.m_localPlayer;
                if (joueur == null || hit == null || __instance == null || !Louve.EstLouve(joueur)) return;

                try
                {
                    int n = CompetenceLoup.NiveauDe(joueur);
                    var attaquant = hit.GetAttacker();

                    if (attaquant == joueur && __instance != joueur && !__instance.IsPlayer())
                    {
                        // Hits of 5 or less total damage count as weak: no fire and no use of the
                        // armed strike.
                        bool fort = hit.GetTotalDamage() > 5f;

                        // A 20, le feu qu'elle porte avec elle marque ce qu'elle touche.
                        if (n >= 20 && fort)
                        {
                            // At least 3 fire, otherwise 15% of the total, e.g. a 40 damage hit
                            // adds 6 fire.
                            hit.m_damage.m_fire += Mathf.Max(3f, hit.GetTotalDamage() * 0.15f);
                            if (Time.time >= prochaineRune)
                            {
                                prochaineRune = Time.time + 0.3f;
                                MagieLouve.Lancer(joueur, Sorte.Rune,
                                    __instance.GetCenterPoint() + Vector3.up * (__instance.GetHeight() * 0.5f), hit.m_dir);
                            }
                        }

                        // Son premier coup apres l'affut frappe deux fois plus fort.
                        if (fort && Time.time < voileArmeJusqua)
                        {
                            voileArmeJusqua = -1f;
                            // Modifiers multiply in order, e.g. armed strike with Fenrir and
                            // Ragnarok gives 2 × 1.5 × 1.25 = 3.75.
                            hit.ApplyModifier(2f);
                            MagieLouve.Lancer(joueur, Sorte.Voile,
                                __instance.GetCenterPoint(), hit.m_dir);
                        }

                        if (FenrirActif) hit.ApplyModifier(1.5f);
                        if (RagnarokActif) hit.ApplyModifier(1.25f);
                    }
                    else if (__instance == joueur && attaquant != joueur)
                    {
                        // A 85, son pelage attenue les coups qu'elle recoit.
                        if (n >= 85)
                        {
                            // Only physical types are cut by 15%; fire, frost, poison and spirit
                            // pass unchanged.
                            hit.m_damage.m_blunt *= 0.85f;
                            hit.m_damage.m_slash *= 0.85f;
                            hit.m_damage.m_pierce *= 0.85f;
                            if (Time.time >= prochainBouclier)
                            {
                                prochainBouclier = Time.time + 0.6f;
                                MagieLouve.Lancer(joueur, Sorte.Ecorce,
                                    joueur.GetCenterPoint(), hit.m_dir);
                            }
                        }
                    }
                    // A 65, ses loups apprivoises proches frappent plus fort.
                    else if (n >= 65 && attaquant != null && attaquant != joueur && attaquant.IsTamed()
                             && Utils.GetPrefabName(attaquant.gameObject) == "Wolf"
                             && Vector3.Distance(attaquant.transform.position, joueur.transform.position) <= RepitEclat)
                    {
                        // RepitEclat (20) is reused as the 20 m range for tamed wolves.
                        hit.ApplyModifier(RagnarokActif ? 1.5f : 1.2f);
                    }
                }
                catch (Exception exn)
                {
                    Debug.LogWarning("[" + Hote.Nom + "] Capacités (coup) : " + exn.Message);
                }
            }
        }

        // ---------------- festin de Freki --------------------------------

        // A 75, chaque bete qu'elle abat lui rend 8 % de sa sante.
        [HarmonyPatch(typeof(Character), "OnDeath")]
        public static class Capacites_Festin_Patch
        {
            // Le dernier coup qui a jete la mort, tel que le jeu l'a retenu.
            static readonly AccessTools.FieldRef<Character, HitData> DernierCoup =
                AccessTools.FieldRefAccess<Character, HitData>("m_lastHit");

            public static void Prefix(Character __instance)
            {
                Player joueur = Player.m_localPlayer;
                if (joueur == null || __instance == null || __instance == joueur
                    || __instance.IsPlayer() || !Louve.EstLouve(joueur)) return;

                HitData dernier = DernierCoup(__instance);
                // Only kills whose recorded last hit came from the local player count.
                if (CompetenceLoup.NiveauDe(joueur) < 75 || dernier == null
                    || dernier.GetAttacker() != joueur) return;

                // Heals 8% of the wolf's max health, e.g. 12 on 150 max.
                joueur.Heal(joueur.GetMaxHealth() * 0.08f, true);
                MagieLouve.Lancer(joueur, Sorte.Festin, __instance.GetCenterPoint(), Vector3.up);
            }
        }

        // ---------------- raccourcis : une liste sur la barre ------------

        // Un raccourci de la barre tenu par une touche de pouvoir ne sert
        // plus aux objets.
        [HarmonyPatch(typeof(Player), "UseHotbarItem")]
        public static class Capacites_Raccourcis_Patch
        {
            public static bool Prefix(Player __instance, int index)
            {
                if (__instance != Player.m_localPlayer || !Louve.EstLouve(__instance)) return true;
                // A hotbar slot bound to any power is blocked for items; other slots work
                // normally.
                return !Pouvoirs.Any(p => Raccourci(p) == index);
            }
        }
    }
}
