using System;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace MelvoLin
{
    /// <summary>
    /// La compétence Loup : elle progresse avec le temps passé, la distance parcourue, les
    /// morsures, les proies tuées, le hurlement, l'accouplement et la naissance. Le niveau est
    /// consigné dans le ZDO du joueur pour que les autres le lisent.
    /// </summary>
    public static class CompetenceLoup
    {
        public const Skills.SkillType Type = (Skills.SkillType)571301;
        public const string Jeton = "skill_571301";

        /// <summary>Part de chaque gain réellement versée à la compétence.</summary>
        public const float Rythme = 0.375f;

        public static ConfigEntry<float> FacteurXp;
        public static ConfigEntry<float> FacteurDeplacement;

        private static Skills.SkillDef definition;
        private static float temps;
        private static float distance;
        private static Vector3 dernierePosition;
        private static bool positionConnue;
        private static Player assuree;

        private static readonly int CleNiveau = "louve_niveau".GetStableHashCode();

        private static readonly AccessTools.FieldRef<Character, HitData> DernierCoup =
            AccessTools.FieldRefAccess<Character, HitData>("m_lastHit");

        private static float dernierHurlement = -999f;

        public static void Configurer(ConfigFile config)
        {
            FacteurXp = config.Bind("Louve", "FacteurExperience", 1f, new ConfigDescription(
                "Multiplier for every gain of the Wolf skill (1 = normal pace, 2 = twice as fast).\nMultiplicateur de tous les gains de la compétence Loup (1 = rythme normal, 2 = deux fois plus vite).",
                new AcceptableValueRange<float>(0f, 100f)));
            FacteurDeplacement = config.Bind("Louve", "FacteurExperienceDeplacement", 1f, new ConfigDescription(
                "Extra multiplier for the experience earned by moving (for tests).\nMultiplicateur en plus pour l'expérience gagnée en se déplaçant (pour les essais).",
                new AcceptableValueRange<float>(0f, 1000f)));
        }

        public static Skills.SkillDef Definition()
        {
            // Built once, so Skills.Awake always adds the same definition instance.
            if (definition == null)
            {
                definition = new Skills.SkillDef
                {
                    m_skill = Type,
                    m_icon = LouveHud.Dessin("hud_logo", 0f),
                    m_description = "$" + Jeton + "_description",
                    m_increseStep = 1f
                };
            }
            return definition;
        }

        /// <summary>Niveau de la compétence du joueur, entre 1 et 100.</summary>
        public static int NiveauDe(Player joueur)
        {
            if (joueur == null) return 1;
            var nview = joueur.GetComponent<ZNetView>();
            var zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;

            // Le joueur local lit ses propres compétences ; les autres, le niveau consigné.
            if (joueur == Player.m_localPlayer || zdo == null)
                return Mathf.Clamp((int)joueur.GetSkillLevel(Type), 1, 100);
            // A missing key reads as 1.
            return Mathf.Clamp(zdo.GetInt(CleNiveau, 1), 1, 100);
        }

        /// <summary>Verse les points au joueur local, par tranches d'au plus un point.</summary>
        public static void Gagner(Player joueur, float points)
        {
            // Only the local player earns; calls for anyone else, and non-positive amounts, do
            // nothing.
            if (joueur == null || joueur != Player.m_localPlayer || points <= 0f) return;
            // Every gain is scaled by 0.375 and the config factor. For example, a birth (100)
            // gives 37.5, and a level-3 kill (27) gives 10.125.
            points *= Rythme * Mathf.Max(0f, FacteurXp.Value);
            // Gains are paid in slices of at most one point. The 600-slice cap bounds the loop:
            // anything left above 600 after scaling is dropped.
            for (int tranche = 0; tranche < 600 && points > 0f; tranche++)
            {
                float part = Mathf.Min(1f, points);
                joueur.RaiseSkill(Type, part);
                points -= part;
            }
        }

        /// <summary>
        /// Un point toutes les dix secondes, un point tous les douze mètres parcourus à
        /// l'horizontale, et le niveau recopié dans le ZDO.
        /// </summary>
        public static void Suivre(Player joueur, ZNetView nview, float dt)
        {
            // Runs once per player object, so a new Player after respawn is raised to level 1
            // again.
            if (assuree != joueur)
            {
                assuree = joueur;

                // La compétence commence au niveau 1.
                joueur.GetSkillLevel(Type);
                var competence = joueur.GetSkills().GetSkillList()
                    .FirstOrDefault(s => s.m_info != null && s.m_info.m_skill == Type);
                // Only raises a level below 1, never lowers one.
                if (competence != null && competence.m_level < 1f)
                    competence.m_level = 1f;
            }

            temps += dt;
            // The remainder is kept, but at most one point is paid per call even if several
            // ten-second periods have built up.
            if (temps >= 10f)
            {
                temps -= 10f;
                Gagner(joueur, 1f);
            }

            var position = joueur.transform.position;
            if (positionConnue)
            {
                float pas = Vector3.ProjectOnPlane(
                    position - dernierePosition, Vector3.up).magnitude;
                // Steps of 15 m or more in one call are ignored, so teleports add no distance.
                if (pas < 15f)
                    distance += pas;
            }
            dernierePosition = position;
            positionConnue = true;

            if (distance >= 12f)
            {
                // Whole 12 m slices are paid, and the rest carries over. For example, 30 m pays 2
                // and keeps 6 m.
                float tranches = Mathf.Floor(distance / 12f);
                distance -= tranches * 12f;
                Gagner(joueur, tranches * Mathf.Max(0f, FacteurDeplacement.Value));
            }

            var zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
            int niveau = NiveauDe(joueur);
            // Default 0 here, not 1, so level 1 is still written the first time.
            if (zdo != null && zdo.GetInt(CleNiveau, 0) != niveau)
                zdo.Set(CleNiveau, niveau);

            CapacitesLouve.Suivre(joueur, dt);
        }

        public static void Oublier()
        {
            // The next Suivre starts distance from the new position instead of counting the jump.
            positionConnue = false;
            CapacitesLouve.Oublier();
        }

        /// <summary>Quatre points par hurlement, au plus une fois par minute.</summary>
        public static void Hurlement(Player joueur)
        {
            // The cooldown is static, shared across players and respawns. The -999 start lets the
            // first howl count.
            if (Time.time - dernierHurlement < 60f) return;
            dernierHurlement = Time.time;
            Gagner(joueur, 4f);
        }

        public static void Accouplement(Player joueur)
        {
            Gagner(joueur, 60f);
        }

        public static void Naissance(Player joueur)
        {
            Gagner(joueur, 100f);
        }

        /// <summary>
        /// Vrai si la louve locale a porté ce coup à une créature qui n'est pas un joueur.
        /// </summary>
        private static bool LouveLocale(Character cible, HitData coup)
        {
            Player locale = Player.m_localPlayer;
            // Kills and bites on players, or on the wolf itself, never earn points.
            return locale != null && coup != null && cible != null
                && cible != locale && !cible.IsPlayer()
                && coup.GetAttacker() == locale && Louve.EstLouve(locale);
        }

        /// <summary>Ajoute la compétence à la liste du jeu.</summary>
        [HarmonyPatch(typeof(Skills), nameof(Skills.Awake))]
        public static class Competence_Liste_Patch
        {
            public static void Postfix(Skills __instance)
            {
                if (__instance.m_skills != null)
                {
                    // The duplicate check keeps the skill from being added twice to the same list.
                    if (!__instance.m_skills.Any(
                            s => s != null && s.m_skill == Type))
                    {
                        __instance.m_skills.Add(Definition());
                    }
                }
            }
        }

        [HarmonyPatch(typeof(Skills), nameof(Skills.IsSkillValid))]
        public static class Competence_Valide_Patch
        {
            public static void Postfix(Skills.SkillType type, ref bool __result)
            {
                // Forces the game to accept this skill type, which its own enum does not define.
                if (type == Type) __result = true;
            }
        }

        /// <summary>Un point par morsure.</summary>
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        public static class Competence_Morsure_Patch
        {
            public static void Prefix(Character __instance, HitData hit)
            {
                if (LouveLocale(__instance, hit))
                    Gagner(Player.m_localPlayer, 1f);
            }
        }

        /// <summary>Une proie tuée : 200 points pour un boss, sinon 9 par niveau.</summary>
        [HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
        public static class Competence_Proie_Patch
        {
            public static void Prefix(Character __instance)
            {
                // The last recorded hit decides who made the kill, read before the death is
                // handled.
                if (LouveLocale(__instance, DernierCoup.Invoke(__instance)))
                {
                    Gagner(Player.m_localPlayer, __instance.IsBoss()
                        ? 200f : 9f * Mathf.Max(1, __instance.GetLevel()));
                }
            }
        }
    }
}
