using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace MelvoLin;

/// <summary>Le hurlement à la lune d'une louve : réglages, recherche du son du jeu
/// (ou hurlement synthétisé de repli) et nom de l'appel RPC.</summary>
public static class Hurlement
{
    /// <summary>
    /// Name of the remote call that plays the howl; every peer must use the same string or the call
    /// is never matched.
    /// </summary>
    public const string Rpc = "RalvevelLouve_Hurler";
    public static ConfigEntry<KeyCode> Touche;
    public static ConfigEntry<float> Volume;

    /// <summary>Nom du son à utiliser. Par défaut, un son de loup du jeu.</summary>
    public static ConfigEntry<string> NomSon;

    private static AudioClip son;
    private static bool cherche;

    public static void Configurer(ConfigFile config)
    {
        Touche = config.Bind("Louve", "ToucheHurlement",
            KeyCode.H, "Key to howl at the moon as a she-wolf.\nTouche pour hurler à la lune sous forme de louve.");
        Volume = config.Bind("Louve", "VolumeHurlement",
            1f, "Howl volume (0 to 1).\nVolume du hurlement (0 à 1).");
        NomSon = config.Bind("Louve", "SonHurlement",
            "Werewolf_Howl1", "Game sound used: Werewolf_Howl1 (long howl, 3.6 s), howl3 or howl2 (the wolves' short howls, 1.8 s).\nSon du jeu utilisé : Werewolf_Howl1 (long hurlement, 3,6 s), howl3 ou howl2 (hurlements courts des loups, 1,8 s).");
    }

    public static AudioClip Son()
    {
        // The search runs once: after the first call the cached clip is returned, even when the
        // game's sounds were not loaded yet at that moment.
        if (cherche)
            return son;
        cherche = true;

        // Les grattements, hennissements, etc. ont des noms explicites (Buri_Whinny2…),
        // qu'il ne faut surtout pas retenir : on ne garde que les hurlements.
        var cris = Resources.FindObjectsOfTypeAll<AudioClip>()
            .Where(c => c != null).ToArray();
        // Order of preference: the configured name, then Werewolf_Howl1, then the longest clip
        // whose name starts with "howl" (case ignored); null only if none exist.
        son = cris.FirstOrDefault(c => c.name == NomSon.Value)
              ?? cris.FirstOrDefault(c => c.name == "Werewolf_Howl1")
              ?? cris.Where(c => c.name.StartsWith("howl", StringComparison.OrdinalIgnoreCase))
                  .OrderByDescending(c => c.length).FirstOrDefault();
        Debug.Log(son != null
            ? $"[{Hote.Nom}] Hurlement de la louve : son du jeu « {son.name} » ({son.length:0.0} s)"
            : $"[{Hote.Nom}] Hurlement de la louve : aucun son de loup du jeu trouvé, hurlement synthétisé");
        // Modèle de repli, ou filet de sécurité : un son de remplacement qui a servi
        // est mis en cache, pour ne pas tout recréer à chaque cri.
        // Caches the synthesized clip too, so it is built at most once.
        son = son != null ? son : Synthese();
        return son;
    }

    // Filet de sécurité : un vrai hurlement synthétisé (glissando montant, puis
    // modulation de vibrato et harmoniques, avec une couche d'air en plus), au cas
    // où aucun son du jeu ne serait disponible.
    private static AudioClip Synthese()
    {
        const int rythme = 22050;
        const float duree = 3.4f;

        // 22050 × 3.4 = 74970 mono samples.
        int n = (int)(rythme * duree);
        float[] echantillons = new float[n];
        // Fixed seed, so the breath noise is the same on every run and every machine.
        System.Random rng = new(3);
        double phase = 0;
        float air = 0;
        for (int i = 0; i < n; i++)
        {
            float t = i / (float)rythme;
            // La hauteur monte en douceur, se maintient, puis se brise en glissando
            // descendant à la fin — comme un vrai cri de loup.
            float monte = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / 0.55f));
            // The pitch starts falling at 2.5 s and finishes at 3.4 s, the end of the clip.
            float brise = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((t - 2.5f) / 0.9f));
            // Pitch runs from 430 Hz up to 680 Hz and ends at 510 Hz, with a ±9 Hz vibrato at 5.2
            // Hz that fades in with the rise.
            float hauteur = 430f + 250f * monte - 170f * brise + 9f * Mathf.Sin(2f * Mathf.PI * 5.2f * t) * monte;
            // Phase is accumulated rather than computed as frequency × time, so the changing pitch
            // gives no jumps; it is kept in double to limit precision drift over 75k samples.
            phase += 2 * Math.PI * hauteur / rythme;

            // Un cri, pas une cloche : sur le son fondamental, les harmoniques le font
            // crier de plus en plus. Le rauque (une couche d'air) est plus présent au début.
            float rauque = Mathf.Clamp01(t / 2.2f);
            float corde = Mathf.Sin((float)phase)
                          + (0.5f - 0.3f * rauque) * Mathf.Sin((float)(2 * phase))
                          + (0.25f - 0.2f * rauque) * Mathf.Sin((float)(3 * phase))
                          + 0.06f * Mathf.Sin((float)(4 * phase));
            // One-pole low-pass on white noise (0.9 feedback), giving a soft breath instead of
            // hiss.
            air = air * 0.9f + ((float)rng.NextDouble() - 0.5f) * 0.1f;

            // 0.3 s fade-in, then a fade-out from 2.8 s to 3.4 s, so the clip starts and ends at
            // silence.
            float enveloppe = Mathf.Clamp01(t / 0.3f) *
                              (1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((t - 2.8f) / 0.6f)));
            // Worst case (1 + 0.5 + 0.25 + 0.06) × 0.42 ≈ 0.76 plus a small noise term, times 0.8,
            // stays below 1 and does not clip.
            echantillons[i] = (corde * 0.42f + air * 0.5f) * enveloppe * 0.8f;
        }

        AudioClip cri = AudioClip.Create("LouveHurlement_Synthese", n, 1, rythme, false);
        cri.SetData(echantillons, 0);
        return cri;
    }
}
