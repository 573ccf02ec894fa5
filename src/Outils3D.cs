/*
 * Builds what a crafted item needs from game assets: noise-textured materials copied from a
 * creature-shader template, mesh objects, an icon sprite rendered from a 3D model, and recipe
 * parts. MateriauModele caches its template in a static field shared by every later Materiau call.
 * RendreIcone shoots its model twice through Photo, over black then white, and derives
 * transparency from the difference. Ingredient may return null, and Recette drops those nulls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Audio;
using Object = UnityEngine.Object;

namespace MelvoLin;

/// <summary>Pièces communes aux engins 3D : matériaux, pose d'objets, icônes, recettes.</summary>
public static class Outils3D
{
    // ---- Matériaux : velours colorable (Custom/Creature) ---------------------------
    private static Material modele;

    /// <summary>Matériau du jeu utilisé comme modèle pour les pièces en velours
    /// (shader Custom/Creature).</summary>
    public static Material MateriauModele(ObjectDB db)
    {
        // The template is looked up once; the cached material, the diffuse fallback included, is
        // returned on every later call.
        if (modele != null)
            return modele;
        // Names are tried in this order; the first prefab with a non-particle renderer using the
        // Custom/Creature shader wins.
        foreach (string nom in new[] { "TrophyWolf", "WolfPelt", "BeltStrength", "Wishbone" })
        {
            GameObject item = db.GetItemPrefab(nom);
            // Inactive children are searched too; a missing prefab yields no renderer and the next
            // name is tried.
            Renderer rend = item != null
                ? item.GetComponentsInChildren<Renderer>(true)
                    .FirstOrDefault(r => r is not ParticleSystemRenderer && r.sharedMaterial != null
                                         && r.sharedMaterial.shader.name == "Custom/Creature")
                : null;
            if (rend != null)
                return modele = rend.sharedMaterial;
        }
        // When none of the four prefabs has such a renderer, a plain diffuse material becomes the
        // template.
        return modele = new Material(Shader.Find("Legacy Shaders/Diffuse"));
    }

    /// <summary>Matériau « velours »/métal : petite texture bruitée autour d'une teinte.</summary>
    public static Material Materiau(ObjectDB db, string nom, Color couleur, float brillance, float metal)
    {
        Material m = new(MateriauModele(db)) { name = nom };

        Color[] pixels = new Color[16 * 16];
        // Seeding with the name's hash gives materials of the same name the same noise within a
        // run.
        System.Random hasard = new(nom.GetHashCode());
        for (int i = 0; i < pixels.Length; i++)
        {
            // Each pixel is the tint scaled by a factor in [0.94, 1): red 0.5 with a draw of 0.5
            // gives 0.5 × 0.97 = 0.485.
            float t = 0.94f + 0.06f * (float)hasard.NextDouble();
            pixels[i] = new Color(couleur.r * t, couleur.g * t, couleur.b * t, 1f);
        }
        Texture2D texture = new(16, 16, TextureFormat.RGBA32, true) { name = nom + "_Couleur" };
        texture.SetPixels(pixels);
        // Builds the mipmaps, then drops the CPU-side copy, so the pixels cannot be read back.
        texture.Apply(true, true);
        m.mainTexture = texture;
        // White multiplies the texture by one, so the noisy tint shows as generated; each setting
        // below is skipped when the template's shader lacks it.
        Regler(m, "_Color", Color.white);
        Regler(m, "_BumpMap", null);
        Regler(m, "_MetallicGlossMap", null);
        Regler(m, "_UseGlossmap", 0);
        Regler(m, "_Glossiness", brillance);
        Regler(m, "_Metallic", metal);
        Regler(m, "_MetalGloss", brillance);
        Regler(m, "_MetalColor", Color.Lerp(Color.white, couleur, metal));
        Regler(m, "_Cutoff", 0);
        Regler(m, "_Cull", 2);
        return m;
    }

    /// <summary>
    /// These overloads let one list of settings serve whichever shader the template ended up with.
    /// </summary>
    private static void Regler(Material m, string prop, Texture t)
    {
        if (m.HasProperty(prop)) m.SetTexture(prop, t);
    }

    private static void Regler(Material m, string prop, Color c)
    {
        if (m.HasProperty(prop)) m.SetColor(prop, c);
    }

    private static void Regler(Material m, string prop, float f)
    {
        if (m.HasProperty(prop)) m.SetFloat(prop, f);
    }

    // ---- Objet et ressources du pack -------------------------------------------------
    public static Color Couleur(string hex, Color defaut)
        => ColorUtility.TryParseHtmlString(hex, out Color c) ? c : defaut;

    /// <summary>
    /// SetParent with false keeps the identity local transform, so the object sits at the parent's
    /// origin; mesh and materials are assigned as shared assets.
    /// </summary>
    public static GameObject Objet(string nom, Mesh maillage, Material[] materiaux, Transform parent)
    {
        GameObject objet = new(nom);
        objet.transform.SetParent(parent, false);
        objet.AddComponent<MeshFilter>().sharedMesh = maillage;
        objet.AddComponent<MeshRenderer>().sharedMaterials = materiaux;
        return objet;
    }

    /// <summary>Supprime du modèle déclencheur les objets qui représentent ce que
    /// l'engin remplace — sans toucher aux particules.</summary>
    public static void ViderModeles(GameObject prefab)
    {
        // Children are copied to a list first, since destroying them while enumerating the
        // transform would change it.
        foreach (Transform enfant in prefab.transform.Cast<Transform>().ToList())
        {
            bool particules = enfant.GetComponentInChildren<ParticleSystem>(true) != null;
            bool modele = enfant.GetComponentsInChildren<Renderer>(true)
                .Any(r => r is not ParticleSystemRenderer);
            // A child survives only when it holds a particle system and no other renderer: one
            // with both a mesh and particles is removed.
            if (!particules || modele)
                Object.DestroyImmediate(enfant.gameObject);
        }
    }

    /// <summary>Couche du déclencheur sur ses colliders, sans rien déplacer.</summary>
    public static void CalqueRamassage(GameObject prefab)
    {
        foreach (Collider c in prefab.GetComponentsInChildren<Collider>(true))
            c.gameObject.layer = prefab.layer;
    }

    /// <summary>Groupe de mixage du jeu pris dans les effets d'un objet, pour que les sons
    /// suivent les paramètres audio.</summary>
    public static AudioMixerGroup GroupeAudio(ItemDrop.ItemData.SharedData s)
    {
        // The item's own effect lists come before its attack's, so a sound found there wins.
        List<EffectList> effets =
        [
            s.m_hitEffect,
            s.m_startEffect,
            s.m_triggerEffect,
            s.m_equipEffect,
            s.m_trailStartEffect
        ];
        if (s.m_attack != null)
            effets.AddRange([
                s.m_attack.m_hitEffect,
                s.m_attack.m_startEffect,
                s.m_attack.m_triggerEffect,
                s.m_attack.m_trailStartEffect
            ]);
        // Null lists and entries are skipped; the first prefab whose AudioSource routes to a mixer
        // group decides, and null is returned when none does.
        foreach (var effet in effets.Where(l => l?.m_effectPrefabs != null))
        foreach (var entree in effet.m_effectPrefabs.Where(e => e?.m_prefab != null))
        {
            AudioSource source = entree.m_prefab.GetComponentInChildren<AudioSource>(true);
            if (source != null && source.outputAudioMixerGroup != null)
                return source.outputAudioMixerGroup;
        }
        return null;
    }

    /// <summary>Rend un modèle 3D en icône : le modèle est posé sur une couche à l'écart du
    /// monde, éclairé, et photographié par une caméra orthographique.
    /// La prise de vue utilise deux rendus (fond noir, puis fond blanc) : avec un fond uni seul,
    /// le modèle lui-même se confondrait avec le fond, et le résultat serait transparent.</summary>
    public static Sprite RendreIcone(GameObject modele, Vector3 directionVue, string nom)
    {
        // Declared outside the try so the finally can release whatever was created before a
        // failure or early return.
        GameObject exemplaire = null, objetCam = null, lumiere = null, appoint = null;
        RenderTexture rt = null;
        try
        {
            exemplaire = Object.Instantiate(modele);
            exemplaire.SetActive(true);
            // Far below the world and on layer 31, which alone the lights and camera are masked
            // to, so nothing else enters the shot.
            exemplaire.transform.position = new Vector3(0, -4000, 0);
            exemplaire.transform.rotation = Quaternion.identity;
            const int couche = 31;
            foreach (Transform t in exemplaire.GetComponentsInChildren<Transform>(true))
                t.gameObject.layer = couche;

            Renderer[] rendus = exemplaire.GetComponentsInChildren<Renderer>(true);
            // The box starts from the first renderer's bounds; a model without renderers throws
            // here and the catch returns null.
            Bounds boite = rendus[0].bounds;
            foreach (Renderer r in rendus)
                boite.Encapsulate(r.bounds);

            // Lumière principale, et lampe d'appoint placée depuis l'autre côté de la caméra
            // — assez forte pour que les ombres du modèle restent claires.
            lumiere = new GameObject(nom + "_IconeLumiere");
            Light l = lumiere.AddComponent<Light>();
            l.type = LightType.Directional;
            l.intensity = 1.5f;
            l.cullingMask = 1 << couche;
            lumiere.transform.rotation = Quaternion.LookRotation(-directionVue + Vector3.down * 0.8f + Vector3.left * 0.5f);
            appoint = new GameObject(nom + "_IconeAppoint");
            Light a = appoint.AddComponent<Light>();
            a.type = LightType.Directional;
            a.intensity = 0.7f;
            a.cullingMask = 1 << couche;
            appoint.transform.rotation = Quaternion.LookRotation(directionVue + Vector3.down * 0.3f);

            objetCam = new GameObject(nom + "_IconeCamera");
            Camera c = objetCam.AddComponent<Camera>();
            // Disabled so it draws only on the explicit Render calls in Photo.
            c.enabled = false;
            c.cullingMask = 1 << couche;
            c.clearFlags = CameraClearFlags.SolidColor;
            c.orthographic = true;
            c.renderingPath = RenderingPath.Forward;
            c.allowHDR = false;
            c.allowMSAA = false;
            // Half the box diagonal, shrunk slightly: extents (0.3, 0.4, 0) give 0.5, so the view
            // is 0.95 units high.
            c.orthographicSize = boite.extents.magnitude * 0.95f;
            c.nearClipPlane = 0.01f;
            c.farClipPlane = 20f;
            objetCam.transform.position = boite.center + directionVue.normalized * 3f;
            objetCam.transform.LookAt(boite.center);

            const int taille = 128;
            // A pooled 128 × 128 target with a 24-bit depth buffer, given back in finally.
            rt = RenderTexture.GetTemporary(taille, taille, 24, RenderTextureFormat.ARGB32);
            c.targetTexture = rt;
            Color32[] prisSurNoir = Photo(c, rt, Color.black, taille);
            Color32[] prisSurBlanc = Photo(c, rt, Color.white, taille);
            c.targetTexture = null;

            // Le modèle, tel qu'il s'élève au-dessus de chacun des deux fonds donne son opacité :
            // un pixel recouvert pour moitié prend la moitié de la couleur, et devient à moitié
            // transparent — contours doux ; là où le modèle ne touche pas le pixel, rien ne change.
            Color32[] icone = new Color32[prisSurNoir.Length];
            int visibles = 0;
            for (int i = 0; i < icone.Length; i++)
            {
                // Integer average of how much each channel brightens when the background turns
                // from black to white.
                int ecart = (prisSurBlanc[i].r - prisSurNoir[i].r + prisSurBlanc[i].g - prisSurNoir[i].g + prisSurBlanc[i].b - prisSurNoir[i].b) / 3;
                // A pixel at 100 on black and 228 on white gives ecart 128 and opacity about 0.5;
                // an uncovered pixel goes 0 to 255 and gets 0, a fully covered one gets 1.
                float opacite = Mathf.Clamp01(1f - ecart / 255f);
                // Below 2 % opacity the pixel stays fully transparent and is not counted.
                if (opacite < 0.02f)
                    icone[i] = new Color32(0, 0, 0, 0);
                else
                {
                    visibles++;
                    // Dividing the black shot by the opacity undoes the darkening: 100 / 0.5 gives
                    // colour 200 with alpha 127.
                    icone[i] = new Color32(
                        (byte)Mathf.Min(255, prisSurNoir[i].r / opacite),
                        (byte)Mathf.Min(255, prisSurNoir[i].g / opacite),
                        (byte)Mathf.Min(255, prisSurNoir[i].b / opacite),
                        (byte)(opacite * 255));
                }
            }
            // 128 × 128 / 40 is 409, so fewer than 409 visible pixels counts as an empty shot and
            // no sprite is made.
            if (visibles < taille * taille / 40)
            {
                Debug.LogWarning($"[{Hote.Nom}] Icône 3D de {nom} vide ({visibles} pixels).");
                return null;
            }

            Texture2D texture = new(taille, taille, TextureFormat.RGBA32, false) { name = nom + "_Icone" };
            texture.SetPixels32(icone);
            texture.Apply();
            return Sprite.Create(texture, new Rect(0, 0, taille, taille), new Vector2(0.5f, 0.5f), 100f);
        }
        catch (Exception e)
        {
            Debug.LogWarning($"[{Hote.Nom}] Icône 3D de {nom} impossible : {e.Message}");
            return null;
        }
        finally
        {
            // Runs on success, early return and exception alike, so no temporary object or render
            // target outlives the call.
            if (rt != null) RenderTexture.ReleaseTemporary(rt);
            foreach (GameObject x in new[] { exemplaire, objetCam, lumiere, appoint })
                if (x != null) Object.DestroyImmediate(x);
        }
    }

    private static Color32[] Photo(Camera c, RenderTexture rt, Color fond, int taille)
    {
        c.backgroundColor = fond;
        c.Render();
        // ReadPixels copies from the active render texture, so the target is active only for the
        // copy and cleared afterwards.
        RenderTexture.active = rt;
        Texture2D t = new(taille, taille, TextureFormat.RGBA32, false);
        t.ReadPixels(new Rect(0, 0, taille, taille), 0, 0);
        t.Apply();
        RenderTexture.active = null;
        Color32[] pixels = t.GetPixels32();
        Object.DestroyImmediate(t);
        return pixels;
    }

    // ---- Recette ---------------------------------------------------------------------
    public static Piece.Requirement Ingredient(ObjectDB db, string nom, int quantite, int parNiveau)
    {
        GameObject prefab = db.GetItemPrefab(nom);
        // A missing item or a non-positive quantity gives null, which Recette filters out.
        if (prefab == null || quantite <= 0) return null;
        return new Piece.Requirement
        {
            m_resItem = prefab.GetComponent<ItemDrop>(),
            m_amount = quantite,
            m_amountPerLevel = parNiveau,
            m_recover = true
        };
    }

    /// <summary>
    /// Only stations already used by some recipe are found; names are compared without the
    /// instance's (Clone) suffix, and null comes back when none matches.
    /// </summary>
    public static CraftingStation Atelier(ObjectDB db, string nom)
        => db.m_recipes.Select(r => r != null ? r.m_craftingStation : null)
            .FirstOrDefault(s => s != null && s.name.Replace("(Clone)", "").Trim() == nom);

    public static Recipe Recette(string nom, GameObject prefab, CraftingStation atelier,
        int niveau, params Piece.Requirement[] ingredients)
    {
        Recipe recette = ScriptableObject.CreateInstance<Recipe>();
        recette.name = nom;
        recette.m_item = prefab.GetComponent<ItemDrop>();
        recette.m_amount = 1;
        recette.m_enabled = true;
        recette.m_craftingStation = atelier;
        recette.m_repairStation = atelier;
        recette.m_minStationLevel = niveau;
        recette.m_resources = ingredients.Where(i => i != null).ToArray();
        return recette;
    }
}
