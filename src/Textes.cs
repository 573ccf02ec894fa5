/*
 * Puts the mod's texts into the game's Localization as words and hands out "$"-prefixed tokens
 * that refer to them. Jeton fills the current instance first through Verifier. The SetupLanguage
 * postfix refills an instance in each newly set language, and a weak table records which instances
 * are already filled.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace MelvoLin
{
  /// <summary>
  /// Textes du mod.
  /// </summary>
  public static class Textes
  {
    private const string Prefixe = "ralvevel_louve_";

    private static readonly string[] Jetons = new[]
    {
      "gouttes_nom", "gouttes_desc", "essence_nom", "essence_desc",
      "effet_nom", "effet_info", "effet_debut", "effet_fin",
      "crocs_nom", "portee_nom", "portee_info"
    };

    /// <summary>
    /// AddWord is looked up by name through HarmonyLib and bound once into an open delegate whose
    /// first argument is the Localization instance.
    /// </summary>
    private static readonly Action<Localization, string, string> AjouterMot =
      AccessTools.MethodDelegate<Action<Localization, string, string>>(
        AccessTools.Method(typeof(Localization), "AddWord"));

    /// <summary>
    /// Maps each filled Localization to the language it was filled in; weak keys let a discarded
    /// instance be collected.
    /// </summary>
    private static readonly ConditionalWeakTable<Localization, string> Enregistrees =
      new ConditionalWeakTable<Localization, string>();

    internal static string LangueEssai;

    /// <summary>
    /// Texte du mod dans la langue active.
    /// </summary>
    public static string T(string cle, params object[] valeurs)
    {
      // When LangueEssai is null, Format uses the game's current language; otherwise that name is
      // used.
      return Traductions.Format(cle, LangueEssai, valeurs);
    }

    /// <summary>
    /// Jeton que les widgets natifs comprennent encore.
    /// </summary>
    public static string Jeton(string cle)
    {
      Verifier();

      return "$" + Prefixe + cle;
    }

    public static void Verifier()
    {
      Localization traduction = Localization.instance;

      // Only an instance missing from the table is filled, so repeated Jeton calls cost one
      // lookup.
      if (traduction != null && !Enregistrees.TryGetValue(traduction, out _))
      {
        Enregistrer(traduction, traduction.GetSelectedLanguage());
      }
    }

    public static void Enregistrer(Localization traduction, string langue)
    {
      if (traduction == null)
      {
        return;
      }

      foreach (string cle in Jetons)
      {
        AjouterMot(traduction, Prefixe + cle, Traductions.Format(cle, langue, Valeurs(cle)));
      }

      AjouterMot(traduction, CompetenceLoup.Jeton, Traductions.Format("competence_nom", langue, null));
      AjouterMot(traduction, CompetenceLoup.Jeton + "_description", Traductions.Format("competence_desc", langue, null));

      // ConditionalWeakTable.Add throws on an existing key, so the old entry is removed before the
      // new language is stored.
      Enregistrees.Remove(traduction);
      Enregistrees.Add(traduction, langue);
    }

    private static object[] Valeurs(string cle)
    {
      switch (cle)
      {
        case "gouttes_desc":
          // Arguments for the two templates with placeholders; unset config entries fall back to
          // 30, 45 and 1.5.
          return new object[] { Louve.GouttesParEssence?.Value ?? 30, Metamorphose.Niveau };

        case "essence_desc":
          return new object[] { Louve.DureeMinutes?.Value ?? 45f, Louve.BoostDegats?.Value ?? 1.5f };

        default:
          return null;
      }
    }
  }

  [HarmonyPatch(typeof(Localization), "SetupLanguage")]
  public static class Textes_Langue_Patch
  {
    public static void Postfix(Localization __instance, string language)
    {
      Textes.Enregistrer(__instance, language);
    }
  }
}
