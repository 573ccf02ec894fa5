/*
 * Holds two process-wide static flags and an enumeration of kinds.
 */
using BepInEx;
using HarmonyLib;

namespace MelvoLin
{
    public static class EtatEquipement
    {
        public static bool ToutRetirer;
        public static bool Chargement;
    }

    public enum Sorte
    {
        /// <summary>
        /// Numbering starts at one, so a default zero Sorte matches no member; the rest count
        /// upward to Voile at 14.
        /// </summary>
        Hati = 1,
        BondDepart,
        BondArrivee,
        EspritApparait,
        EspritDisparait,
        BifrostDepart,
        BifrostArrivee,
        Ragnarok,
        Fenrir,
        FenrirFin,
        Rune,
        Festin,
        Ecorce,
        Voile
    }
}
