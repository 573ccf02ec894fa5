using BepInEx.Configuration;
using HarmonyLib;
using System.Globalization;
using UnityEngine;

namespace MelvoLin
{
    /// <summary>
    /// Bascule le joueur entre sa forme humaine et la Louve <b>à volonté</b>, d’une pression de touche.
    /// Chaque minute passée sous la forme coûte une goutte de phéromones ; redevenir humain met le temps en pause.
    /// </summary>
    public static class Metamorphose
    {
        /// <summary>Niveau de Loup à partir duquel la forme s&apos;apprend.</summary>
        public const int Niveau = 25;

        /// <summary>Le temps de louve qu&apos;achète une goutte.</summary>
        public const float SecondesParGoutte = 60f;

        /// <summary>Drapeau posé dans le <c>customData</c> du joueur tant que la forme est en pause.</summary>
        public const string ClePause = "ralvevel_louve_pause";

        /// <summary>La touche du joueur.</summary>
        public static ConfigEntry<KeyCode> Touche;

        /// <summary>Posé le temps d&apos;un <c>RemoveStatusEffect</c> : la forme n&apos;a pas sauté, elle est mise en pause.</summary>
        internal static bool PauseDemandee;

        /// <summary>Posé quand un prolongement n&apos;a plus trouvé de goutte à consommer.</summary>
        internal static bool PlusDeGouttes;

        /// <summary>Posé le temps d&apos;un <c>AddStatusEffect</c> de Metamorphose.</summary>
        internal static bool ArriveeVoulue;

        public static void Configurer(ConfigFile config)
        {
            Touche = config.Bind("Louve", "ToucheMetamorphose", KeyCode.U,
                $"Key that switches at will between she-wolf and human form (from Wolf level {Niveau}; each minute as a she-wolf costs one pheromone drop).\n" +
                $"Touche qui fait changer de forme à volonté, louve ou humaine (dès le niveau {Niveau} de Loup ; chaque minute en louve coûte une goutte de phéromones).");
        }

        /// <summary>La forme est apprise — sans cela rien de ce qui suit n&apos;existe.</summary>
        public static bool Apprise(Player p) => p != null && CompetenceLoup.NiveauDe(p) >= Niveau;

        /// <summary>Le temps de la forme est tenu en pause (drapeau posé dans le <c>customData</c> du joueur).</summary>
        public static bool EnPause(Player p) => p != null && p.m_customData.ContainsKey(ClePause);

        /// <summary>
        /// Null while the drop prefab is not loaded, which makes the count 0 and blocks
        /// consumption.
        /// </summary>
        private static string NomGouttes => Louve.Gouttes != null ? Louve.Gouttes.GetComponent<ItemDrop>().m_itemData.m_shared.m_name : null;

        public static int Gouttes(Player p)
        {
            string nom = NomGouttes;
            return p != null && nom != null ? p.GetInventory().CountItems(nom) : 0;
        }

        /// <summary>Prend une goutte de l&apos;inventaire SANS passer par <c>ConsumeItem</c>.</summary>
        public static bool Consommer(Player p)
        {
            string nom = NomGouttes;
            // Checking the count first means RemoveItem is never called on an empty stack, and
            // false tells the caller nothing was taken.
            if (nom == null || Gouttes(p) <= 0)
            {
                return false;
            }
            p.GetInventory().RemoveItem(nom, 1);
            return true;
        }

        /// <summary>Le temps de louve disponible : la réserve plus les gouttes en inventaire (ces dernières seulement si la forme est apprise).</summary>
        public static float Disponible(Player p, float reserve) =>
            Mathf.Max(0f, reserve) + (Apprise(p) ? Gouttes(p) * SecondesParGoutte : 0f);

        /// <summary>
        /// From one minute up the duration is shown in whole minutes, rounded down (150 s shows 2);
        /// below that in seconds, rounded up (0.2 s shows 1).
        /// </summary>
        public static string Duree(float secondes) => secondes >= SecondesParGoutte
            ? Textes.T("meta_minutes", Mathf.FloorToInt(secondes / SecondesParGoutte))
            : Textes.T("meta_secondes", Mathf.CeilToInt(secondes));

        /// <summary>Une pression de touche. Entrer dans la forme <b>coûte</b> une goutte s&apos;il ne reste plus de temps ; en sortir <b>met le temps en pause</b>.</summary>
        public static void Basculer(Player p)
        {
            if (p == null || p != Player.m_localPlayer || p.IsDead() || p.IsTeleporting() || p.InCutscene() || Louve.Effet == null)
            {
                return;
            }
            if (!Apprise(p))
            {
                Louve.Dire(p, Textes.T("meta_niveau", Niveau));
                return;
            }
            // Presses less than 1.5 seconds after the last accepted one are ignored, so a held or
            // repeated key cannot undo the switch it just made.
            if (UnityEngine.Time.time - _derniereBascule < 1.5f)
            {
                return;
            }
            _derniereBascule = UnityEngine.Time.time;

            var se = p.GetSEMan();
            bool louve = se.HaveStatusEffect(Louve.Effet.NameHash());

            if (louve)
            {
                // The pause flag is written before the effect is removed, so anything reading
                // EnPause during the removal already sees the form as paused.
                p.m_customData[ClePause] = "1";

                PauseDemandee = true;
                try
                {
                    // PauseDemandee is set only for the duration of this call, so a handler
                    // reacting to the removal can tell a pause from the form running out; finally
                    // clears it even if the removal throws.
                    se.RemoveStatusEffect(Louve.Effet.NameHash());
                }
                finally
                {
                    PauseDemandee = false;
                }
                return;
            }

            // La forme repart sur ce qu'il lui restait de temps, pas sur une minute neuve.
            if (SE_Louve.Restant(p) < 1f)
            {
                // A new drop is taken only when less than one second remains; otherwise the form
                // resumes on its stored time without spending anything.
                if (!Consommer(p))
                {
                    Louve.Dire(p, Textes.T("meta_aucune_goutte"));
                    return;
                }
                // The stored time is written with the invariant culture and no decimals, so one
                // drop always reads back as exactly "60".
                p.m_customData[Louve.CleRestant] = SecondesParGoutte.ToString("0", CultureInfo.InvariantCulture);
            }

            p.m_customData.Remove(ClePause);
            ArriveeVoulue = true;
            try
            {
                // ArriveeVoulue marks this addition as coming from the key, and finally resets it
                // so a later addition from another source is not mistaken for one.
                se.AddStatusEffect(Louve.Effet, true);
            }
            finally
            {
                ArriveeVoulue = false;
            }
        }

        /// <summary>
        /// Starting at -10 lets the very first press pass the 1.5-second check.
        /// </summary>
        private static float _derniereBascule = -10f;

        /// <summary>
        /// Ajoute le temps d&apos;une goutte quand la forme arrive à bout, en consommant une goutte de l&apos;inventaire.
        /// Renvoie le temps ajouté, ou <c>0</c> si rien n&apos;a pu être pris.
        /// </summary>
        public static float Prolonger(Player p, float restant)
        {
            // Only the local player pays, and only once the form is at its last second; with 1
            // second or more left this returns 0 and takes nothing.
            if (p == null || p != Player.m_localPlayer || restant >= 1f || p.IsDead() || !Apprise(p))
            {
                return 0f;
            }

            if (!Consommer(p))
            {
                // Running out is recorded here rather than announced, so the caller decides how
                // the form ends.
                PlusDeGouttes = true;
                return 0f;
            }

            int restantes = Gouttes(p);
            // The warning counts the drops left after this one is taken: with 4 in the inventory,
            // 3 remain and the warning shows.
            if (restantes <= 3)
            {
                Louve.Dire(p, Textes.T("meta_dernieres", restantes));
            }

            return SecondesParGoutte;
        }

        /// <summary>Boire l&apos;élixir de la Louve hors de la forme repart d&apos;un temps neuf : l&apos;ancien reste et la pause sont effacés.</summary>
        [HarmonyPatch(typeof(Player), "ConsumeItem")]
        public static class Essence_Patch
        {
            public static void Prefix(Player __instance, ItemDrop.ItemData item)
            {
                if (item?.m_shared == null || Louve.Effet == null || item.m_shared.m_consumeStatusEffect == null || item.m_shared.m_consumeStatusEffect.NameHash() != Louve.Effet.NameHash())
                {
                    return;
                }

                // Drinking while already in the form leaves the stored time and the pause
                // untouched; only drinking outside it starts fresh.
                if (__instance.GetSEMan().HaveStatusEffect(Louve.Effet.NameHash()))
                {
                    return;
                }

                __instance.m_customData.Remove(Louve.CleRestant);
                __instance.m_customData.Remove(ClePause);
            }
        }
    }
}
