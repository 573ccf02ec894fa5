/*
 * Changes how a player behaves whenever Louve.EstLouve reports true for them, using Harmony
 * prefixes and postfixes on Player, Humanoid, Character and InventoryGui. Player.Awake gives every
 * player the LouveJoueur and LouvePortee components. Equipment, crafting and most interactions are
 * refused with a spoken message through Louve.Dire. Item use goes to consumables or to a cooked
 * version. Controls, attacks, root motion, dodge, minor actions and hover text are redirected
 * through the per-player state returned by Louve.Etat. The EtatEquipement.Chargement and
 * EtatEquipement.ToutRetirer flags let the game's own equipment code run unchecked.
 */
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;

namespace MelvoLin
{
    // Greffe les capacités de la louve au joueur.
    [HarmonyPatch(typeof(Player), "Awake")]
    public static class Louve_Joueur_Patch
    {
        /// <summary>
        /// Runs after every Player.Awake; each component is added only when it is missing, so no
        /// player ends up with two of either.
        /// </summary>
        public static void Postfix(Player __instance)
        {
            if (__instance.GetComponent<LouveJoueur>() == null) __instance.gameObject.AddComponent<LouveJoueur>();
            if (__instance.GetComponent<LouvePortee>() == null) __instance.gameObject.AddComponent<LouvePortee>();
        }
    }

    // La louve ne tient rien : tout équipement est refusé.
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
    public static class Louve_Equiper_Patch
    {
        /// <summary>
        /// High priority puts this prefix ahead of lower-priority prefixes; returning false skips
        /// EquipItem and reports false to the caller.
        /// </summary>
        [HarmonyPriority(Priority.High)]
        public static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
        {
            // Only a non-null item that is not yet equipped, on a louve, while Chargement is
            // false, is refused; every other case runs the original unchanged.
            if (item == null || EtatEquipement.Chargement || !Louve.EstLouve(__instance) || __instance.IsItemEquiped(item)) return true;
            Louve.Dire(__instance, Textes.T("sans_mains_equiper"));
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem))]
    public static class Louve_Retirer_Patch
    {
        [HarmonyPriority(Priority.High)]
        public static bool Prefix(Humanoid __instance, ItemDrop.ItemData item)
        {
            // While ToutRetirer or Chargement is set, removal goes through; otherwise only an item
            // that is currently equipped is kept on the louve.
            if (item == null || EtatEquipement.ToutRetirer || EtatEquipement.Chargement || !Louve.EstLouve(__instance) || !__instance.IsItemEquiped(item)) return true;
            Louve.Dire(__instance, Textes.T("garde_equipement"));
            return false;
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.DropItem))]
    public static class Louve_Jeter_Patch
    {
        public static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
        {
            // Items that are not equipped drop normally; only equipped ones are held back, with
            // false as the result.
            if (item == null || !Louve.EstLouve(__instance) || !__instance.IsItemEquiped(item)) return true;
            Louve.Dire(__instance, Textes.T("garde_equipement"));
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Humanoid), "ShowHandItems")]
    public static class Louve_SortirArmes_Patch
    {
        /// <summary>
        /// For a louve the original never runs, so no hand items are shown; everyone else runs it
        /// as usual.
        /// </summary>
        public static bool Prefix(Humanoid __instance) => !Louve.EstLouve(__instance);
    }

    // La louve consomme nourritures et potions ; une nourriture crue passe par
    // sa version cuite. Le reste lui est refusé.
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UseItem))]
    public static class Louve_Utiliser_Patch
    {
        public static bool Prefix(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item)
        {
            if (!(__instance is Player joueur) || !Louve.EstLouve(joueur)) return true;
            // A null inventory falls back to the player's own, so the later checks never see null.
            inventory = inventory ?? joueur.GetInventory();
            // An item missing from the inventory does nothing, and the original is still skipped.
            if (item == null || !inventory.ContainsItem(item)) return false;

            // When a cooked version exists, the raw item goes to Louve.MangerCru instead of being
            // consumed as it is.
            GameObject version = Louve.VersionCuite(item);
            if (version != null) { Louve.MangerCru(joueur, inventory, item, version); return false; }

            if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable)
            {
                // The effects and the "eat" animation trigger play only when ConsumeItem succeeds;
                // a failed consume is silent.
                if (joueur.ConsumeItem(inventory, item, true))
                {
                    joueur.m_consumeItemEffects.Create(joueur.transform.position, Quaternion.identity, null, 1f, -1, joueur.GetZDOID());
                    joueur.GetComponent<ZSyncAnimation>()?.SetTrigger("eat");
                }
                return false;
            }
            Louve.Dire(joueur, Textes.T("sans_mains_utiliser"));
            return false;
        }
    }

    // Sans mains, la louve n'ouvre que les portes, les lits, les objets au sol,
    // les tombes, les bêtes apprivoisées et ce qui se récolte.
    [HarmonyPatch(typeof(Player), "Interact")]
    public static class Louve_Interagir_Patch
    {
        /// <summary>
        /// Both methods are looked up once; when a lookup finds nothing, Recolte skips that check
        /// and returns false.
        /// </summary>
        private static readonly MethodInfo StatutFermenteur = AccessTools.Method(typeof(Fermenter), "GetStatus");
        private static readonly MethodInfo CuissonPrete = AccessTools.Method(typeof(CookingStation), "HaveDoneItem");

        public static bool Prefix(Player __instance, GameObject go)
        {
            if (go == null || !Louve.EstLouve(__instance)) return true;
            Interactable cible = go.GetComponentInParent<Interactable>();
            // && binds tighter than ||, so a LouveJoueur passes only when its Louve flag is true;
            // an object with no Interactable runs the original.
            if (cible == null || cible is Door || cible is Bed || cible is ItemDrop || cible is TombStone || cible is Tameable || cible is LouveJoueur autre && autre.Louve || Recolte(cible)) return true;
            Louve.Dire(__instance, Textes.T("impossible")); return false;
        }

        // Seules les récoltes prêtes lui sont ouvertes.
        public static bool Recolte(Interactable cible)
        {
            // These types count as harvestable whatever their state; fermenters and cooking
            // stations must be ready.
            if (cible is Pickable || cible is PickableItem || cible is Fish || cible is SapCollector || cible is Beehive) return true;
            try
            {
                // A fermenter is ready only when GetStatus turns into the string "Ready"; a
                // reflection failure is logged and treated as not harvestable.
                if (cible is Fermenter fermenteur && StatutFermenteur != null) return StatutFermenteur.Invoke(fermenteur, null).ToString() == "Ready";
                if (cible is CookingStation cuisson && CuissonPrete != null) return (bool)CuissonPrete.Invoke(cuisson, null);
            }
            catch (Exception exception) { Debug.LogWarning($"[{Hote.Nom}] Récolte de la louve : {exception.Message}"); }
            return false;
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
    public static class Louve_Artisanat_Patch
    {
        [HarmonyPriority(Priority.High)]
        public static bool Prefix(Player player)
        {
            if (!Louve.EstLouve(player)) return true;
            Louve.Dire(player, Textes.T("sans_artisanat")); return false;
        }
    }

    // La louve ne pare pas : l'esquive, ou le saut en garde ou accroupi,
    // devient son esquive ; ses déplacements passent par son état.
    [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
    public static class Louve_Commandes_Patch
    {
        /// <summary>
        /// Field reference to Player's private m_crouchToggled, read without reflection on each
        /// call.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, bool> Accroupie =
            AccessTools.FieldRefAccess<Player, bool>("m_crouchToggled");

        public static void Prefix(Player __instance, Vector3 movedir, ref bool jump, ref bool block, ref bool blockHold, ref bool dodge)
        {
            if (!Louve.EstLouve(__instance)) return;
            // Example: jump with crouch toggled and no block calls Esquiver(movedir, false) and
            // clears jump, so no normal jump happens.
            if (dodge || (jump && (blockHold || Accroupie(__instance))))
            {
                Louve.Etat(__instance)?.Esquiver(movedir, blockHold);
                jump = false;
            }
            // Block, block hold and dodge are always cleared for a louve, so the game's own parry
            // and dodge never start.
            block = false; blockHold = false; dodge = false;
        }

        public static void Postfix(Player __instance, Vector3 movedir)
        {
            // Runs after the original SetControls, so Mener sees the final movement direction.
            if (Louve.EstLouve(__instance)) Louve.Etat(__instance)?.Mener(movedir);
        }
    }

    // Les attaques de la louve sont préparées, puis suivies par son état.
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
    public static class Louve_Attaque_Patch
    {
        public static void Prefix(Humanoid __instance, bool secondaryAttack)
        {
            // The prefix prepares every attempt; the postfix notifies the state only when
            // StartAttack returned true.
            if (__instance is Player joueur && Louve.EstLouve(joueur)) Louve.PreparerAttaque(joueur, secondaryAttack);
        }
        public static void Postfix(Humanoid __instance, bool secondaryAttack, bool __result)
        {
            if (__result && __instance is Player joueur && Louve.EstLouve(joueur)) Louve.Etat(joueur)?.AttaqueLancee(secondaryAttack);
        }
    }

    [HarmonyPatch(typeof(Character), "AddRootMotion")]
    public static class Louve_Elan_Patch
    {
        /// <summary>
        /// Root motion is skipped only while EnElan is true; players with no state, and all
        /// non-players, keep it.
        /// </summary>
        public static bool Prefix(Character __instance) => !(__instance is Player joueur) || Louve.Etat(joueur)?.EnElan != true;
    }

    [HarmonyPatch(typeof(Player))]
    public static class Louve_Esquive_Patch
    {
        /// <summary>
        /// Both postfixes only turn false into true; a true result from the game is left untouched.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch("InDodge")]
        public static void EnEsquive(Player __instance, ref bool __result)
        { if (!__result && (Louve.Etat(__instance)?.EnEsquive ?? false)) __result = true; }

        [HarmonyPostfix]
        [HarmonyPatch("IsDodgeInvincible")]
        public static void Invincible(Player __instance, ref bool __result)
        { if (!__result && (Louve.Etat(__instance)?.Invincible ?? false)) __result = true; }
    }

    // La mort de la louve affiche l'effet du loup.
    [HarmonyPatch(typeof(Player), "CreateDeathEffects")]
    public static class Louve_Mort_Patch
    {
        private static readonly AccessTools.FieldRef<Player, Ragdoll> Corps =
            AccessTools.FieldRefAccess<Player, Ragdoll>("m_ragdoll");

        public static bool Prefix(Player __instance)
        {
            // With no scene or no Wolf prefab, the player's normal death effects run instead.
            if (!Louve.EstLouve(__instance) || ZNetScene.instance == null) return true;
            try
            {
                Character loup = ZNetScene.instance.GetPrefab("Wolf")?.GetComponent<Character>();
                if (loup == null) return true;
                // The wolf's death effects spawn at the player's pose, parented to the player's
                // transform.
                GameObject[] effets = loup.m_deathEffects.Create(__instance.transform.position, __instance.transform.rotation, __instance.transform);
                Rigidbody corps = __instance.GetComponent<Rigidbody>();
                foreach (GameObject effet in effets)
                {
                    Ragdoll corpsCree = effet != null ? effet.GetComponent<Ragdoll>() : null;
                    if (corpsCree == null) continue;
                    // Each spawned ragdoll starts with the player's rigidbody velocity, or zero
                    // without one; with several, the last one stays stored in m_ragdoll.
                    corpsCree.Setup(corps != null ? corps.linearVelocity : Vector3.zero, 0f, 0f, 0f, null);
                    Corps(__instance) = corpsCree;
                }
                return false;
            }
            catch (Exception exception) { Debug.LogWarning($"[{Hote.Nom}] Corps de louve impossible : {exception.Message}"); return true; }
        }
    }

    // Transformée, la louve n'est jamais dans une action mineure.
    [HarmonyPatch(typeof(Player))]
    public static class Louve_ActionsSecondaires_Patch
    {
        /// <summary>
        /// A player with no state counts as not transformed.
        /// </summary>
        private static bool Transformee(Player p) => Louve.Etat(p)?.Transforme ?? false;

        [HarmonyPrefix]
        [HarmonyPatch("InMinorAction")]
        public static bool Mineure(Player __instance, ref bool __result)
        { if (!Transformee(__instance)) return true; __result = false; return false; }

        [HarmonyPrefix]
        [HarmonyPatch("InMinorActionSlowdown")]
        public static bool Ralentie(Player __instance, ref bool __result)
        { if (!Transformee(__instance)) return true; __result = false; return false; }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.GetHoverText))]
    public static class Louve_Survol_Patch
    {
        public static void Postfix(Player __instance, ref string __result)
        { string texte = Louve.Etat(__instance)?.TexteSurvol(); if (!string.IsNullOrEmpty(texte)) __result = texte; }
    }
}
