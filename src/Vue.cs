/*
 * Dresses a she-wolf player model. MarquesLouve.Demarrer takes the skinned renderer with the most
 * vertices and hands it to Silhouette, which may swap in an extended mesh whose extra tail bones
 * QueuesLouve moves each LateUpdate. It then darkens the fur, creates a 512×512 emission map and
 * an optional point light, and twice a second recolours them through Marques when the level from
 * CompetenceLoup.NiveauDe changes. Silhouette caches one built mesh per resource and original
 * mesh, shared by every renderer using it. A Harmony postfix adds a LouveHud to each Hud, and
 * ClipLouve overlays one animator clip through a PlayableGraph that its caller must advance with
 * Suivre each frame.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Playables;

namespace MelvoLin
{
    // La louve se teinte sur le niveau réel de sa compétence Loup : cyan à 1, jaune à 20, orange à 40,
    // rouge à 60, magenta à 80 et violet à 100.
    public class MarquesLouve : MonoBehaviour
    {
        private Player joueur;
        private Material materiau;
        private Texture2D texture;
        private Light lumiere;
        /// <summary>
        /// Time before which Update skips its check; with the 0.5 s step this polls the level twice
        /// a second.
        /// </summary>
        private float prochain;

        public void Demarrer(Player louve)
        {
            joueur = louve;
            // Added before anything can fail, so AllureVisuelle runs even when no skinned renderer
            // is found or the markings are off.
            gameObject.AddComponent<AllureVisuelle>().Demarrer(louve);
            try
            {
                // The renderer with the most vertices is taken as the body; renderers without a
                // mesh count as 0, and inactive children are included.
                var peau = GetComponentsInChildren<SkinnedMeshRenderer>(true)
                    .OrderByDescending(r => r.sharedMesh != null ? r.sharedMesh.vertexCount : 0).FirstOrDefault();
                if (peau == null) return;
                // Silhouette runs before the aura and the markings and may replace sharedMesh; the
                // materials are left as they are.
                Silhouette.Appliquer(peau);
                gameObject.AddComponent<AuraLouve>().Demarrer(louve, peau);
                // With markings off, the mesh and aura still apply but materiau and texture stay
                // null, so Rafraichir and Appliquer later leave the material alone.
                if (!Marques.Actives.Value) return;
                // Renderer.material gives this renderer its own material instance, so the tint
                // below reaches no other wolf; OnDestroy destroys that instance.
                materiau = peau.material;
                float fourrure = Marques.Fourrure.Value;
                // Darkens the albedo with a slight blue bias: at the default 0.32 the colour is
                // about (0.30, 0.31, 0.35).
                materiau.SetColor(IdCouleur, new Color(fourrure * 0.94f, fourrure * 0.97f, fourrure * 1.09f, 1f));
                // Created blank with mipmaps; Rafraichir fills it, and Apply in Marques.Remplir
                // rebuilds the mip levels.
                texture = new Texture2D(Marques.Taille, Marques.Taille, TextureFormat.RGB24, true)
                {
                    name = "Louve_Marques", filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp
                };
                materiau.SetTexture(IdCarte, texture);
                materiau.EnableKeyword("_EMISSION");
                if (Marques.LumierePortee.Value > 0 && Marques.LumiereIntensite.Value > 0)
                {
                    // The light hangs on the first child transform whose name contains spine in
                    // any case, or on the root when none does.
                    var centre = GetComponentsInChildren<Transform>(true)
                        .FirstOrDefault(t => t.name.IndexOf("spine", StringComparison.OrdinalIgnoreCase) >= 0)
                        ?? transform;
                    var feu = new GameObject("Louve_Lueur");
                    feu.transform.SetParent(centre, false);
                    lumiere = feu.AddComponent<Light>();
                    lumiere.type = LightType.Point;
                    lumiere.shadows = LightShadows.None;
                    lumiere.range = Marques.LumierePortee.Value;
                    lumiere.intensity = Marques.LumiereIntensite.Value;
                    lumiere.renderMode = LightRenderMode.ForcePixel;
                    // Set after parenting, so this is a world offset of 0.15 m above the chosen
                    // bone whatever that bone's rotation.
                    feu.transform.position = centre.position + Vector3.up * 0.15f;
                }
                // First fill: niveau starts at -1, so the level always counts as changed here.
                Rafraichir();
            }
            catch (Exception e)
            {
                // Any failure is logged and swallowed; the component stays on the object.
                Debug.LogWarning("[" + Hote.Nom + "] Marques de la louve impossibles : " + e.Message);
            }
        }

        private void Update()
        {
            if (Time.time < prochain) return;
            prochain = Time.time + 0.5f;
            Rafraichir();
        }

        private void Rafraichir()
        {
            // Nothing to recolour until Demarrer has got through the texture setup.
            if (materiau == null || texture == null || joueur == null) return;
            int niv = CompetenceLoup.NiveauDe(joueur);
            // The texture is rebuilt only when the level changes, not on every poll.
            if (niv == niveau) return;
            // Stored before Remplir, so if the masks cannot be read the same level is not tried
            // again on later polls.
            niveau = niv;
            if (!Marques.Remplir(texture, niv)) return;
            if (lumiere != null) lumiere.color = Marques.Couleur(niv);
            Appliquer();
        }

        public void Embraser(float facteur)
        {
            // A multiplier on both emission and light intensity, combined by product with the
            // pulse.
            embrasement = facteur;
            Appliquer();
        }

        public void Pulser(float facteur)
        {
            // Changes below 0.01 leave the material and light untouched.
            if (Mathf.Abs(facteur - pouls) < 0.01f) return;
            pouls = facteur;
            Appliquer();
        }

        private void Appliquer()
        {
            // Emission is white × Eclat × embrasement × pouls; with Eclat 1.7, embrasement 1 and
            // pouls 0.5 that is 0.85 per channel, which the emission map then tints.
            if (materiau != null)
                materiau.SetColor(IdEmission, Color.white * Marques.Eclat.Value * embrasement * pouls);
            // The light follows the same two multipliers, starting from the configured intensity.
            if (lumiere != null)
                lumiere.intensity = Marques.LumiereIntensite.Value * embrasement * pouls;
        }

        private void OnDestroy()
        {
            // Both objects were created for this component, the texture here and the material
            // instance by Renderer.material, so they are destroyed with it.
            if (texture != null) Destroy(texture);
            if (materiau != null) Destroy(materiau);
        }

        /// <summary>
        /// Property ids resolved once; _EmissionMap receives the level texture and _EmissionColor
        /// its brightness.
        /// </summary>
        private static readonly int IdCouleur = Shader.PropertyToID("_Color");
        private static readonly int IdCarte = Shader.PropertyToID("_EmissionMap");
        private static readonly int IdEmission = Shader.PropertyToID("_EmissionColor");
        /// <summary>
        /// No level is -1, so the first Rafraichir always fills the texture.
        /// </summary>
        private int niveau = -1;
        /// <summary>
        /// Both multipliers start at 1, leaving brightness at the configured values until Embraser
        /// or Pulser are called.
        /// </summary>
        private float embrasement = 1f;
        private float pouls = 1f;
    }

    /// <summary>
    /// Settings and the level-to-colour rule for the markings; Configurer must run before any Value
    /// is read, or the entries are null.
    /// </summary>
    public static class Marques
    {
        public static ConfigEntry<bool> Actives;
        public static ConfigEntry<float> Fourrure;
        public static ConfigEntry<float> Eclat;
        public static ConfigEntry<float> LumierePortee;
        public static ConfigEntry<float> LumiereIntensite;

        /// <summary>
        /// Side of both mask PNGs and of the emission texture; Lire rejects masks of any other size
        /// so indices line up one to one.
        /// </summary>
        public const int Taille = 512;

        public static void Configurer(ConfigFile config)
        {
            Actives = config.Bind("Louve", "Marques", true, "Glowing markings on the she-wolf, in the colour of " +
                              "her Wolf skill level.\nMarques lumineuses sur la louve, à la couleur de son niveau " +
                              "de la compétence Loup.");
            Fourrure = config.Bind("Louve", "FourrureSombre", 0.32f, new ConfigDescription(
                "Fur brightness under the markings (1 = the game's wolf, 0.32 = charcoal).\n" +
                "Clarté de la fourrure sous les marques (1 = le loup du jeu, 0,32 = charbon).",
                new AcceptableValueRange<float>(0.1f, 1f)));
            Eclat = config.Bind("Louve", "EclatMarques", 1.7f, new ConfigDescription(
                "Brightness of the markings (above 1, the game's bloom makes them glow).\n" +
                "Éclat des marques (au-dessus de 1, le halo du jeu les fait luire).",
                new AcceptableValueRange<float>(0f, 6f)));
            LumierePortee = config.Bind("Louve", "LueurPortee", 4f, new ConfigDescription(
                "Reach, in metres, of the faint light the markings cast on what is close (0 = none).\n" +
                "Portée, en mètres, de la faible lumière que les marques jettent sur ce qui est proche " +
                "(0 = aucune).", new AcceptableValueRange<float>(0f, 10f)));
            LumiereIntensite = config.Bind("Louve", "LueurIntensite", 1.36f, new ConfigDescription(
                "Strength of that light.\nForce de cette lumière.",
                new AcceptableValueRange<float>(0f, 4f)));
        }

        /// <summary>
        /// Clamps the level to 1..100, finds the two steps around it and interpolates hue and
        /// saturation linearly, value fixed at 1. Level 30 lies halfway between 20 (60°) and 40
        /// (28°), giving hue 44°; level 90 gives hue -61°, wrapped by Mathf.Repeat to 299°, with
        /// saturation 0.95.
        /// </summary>
        public static Color Couleur(int niveau)
        {
            float n = Mathf.Clamp(niveau, 1, 100);
            for (int i = 0; i + 1 < Paliers.Length; i++)
            {
                var a = Paliers[i]; var b = Paliers[i + 1];
                // Steps are in rising level order; the first step whose level reaches n ends the
                // search.
                if (n > b[0]) continue;
                float t = (n - a[0]) / (b[0] - a[0]);
                return Color.HSVToRGB(Mathf.Repeat(Mathf.Lerp(a[1], b[1], t), 360f) / 360f,
                                      Mathf.Lerp(a[2], b[2], t), 1f);
            }
            return Color.HSVToRGB(Mathf.Repeat(Paliers[Paliers.Length - 1][1], 360f) / 360f, 1f, 1f);
        }

        // niveau, teinte (degrés), saturation
        private static readonly float[][] Paliers =
        {
            new[] { 1f, 180f, 1f },
            new[] { 20f, 60f, 1f },
            new[] { 40f, 28f, 1f },
            new[] { 60f, 0f, 1f },
            new[] { 80f, -40f, 0.9f },
            new[] { 100f, -82f, 1f },
        };

        /// <summary>
        /// Red channel of each mask, one byte per pixel, or null if its PNG is missing or unusable.
        /// </summary>
        private static byte[] dessin, yeux;
        /// <summary>
        /// Set before reading, so a failed read is never attempted again.
        /// </summary>
        private static bool lues;

        /// <summary>
        /// Reads an embedded PNG in full, decodes it and keeps only the red channel; returns null
        /// if the resource is missing, fails to decode or is not Taille square.
        /// </summary>
        private static byte[] Lire(string nom)
        {
            using (var flux = typeof(Marques).Assembly.GetManifestResourceStream(nom))
            {
                if (flux == null) return null;
                var brut = new byte[flux.Length];
                // Stream.Read may return fewer bytes than asked, so reading loops until the buffer
                // is full or the stream ends.
                for (int a = 0; a < brut.Length;)
                {
                    int n = flux.Read(brut, a, brut.Length - a);
                    if (n <= 0) break;
                    a += n;
                }
                var image = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                try
                {
                    if (!image.LoadImage(brut) || image.width != Taille || image.height != Taille) return null;
                    var pixels = image.GetPixels32();
                    var masque = new byte[pixels.Length];
                    // Pixel order follows GetPixels32, the same order SetPixels32 uses in Remplir,
                    // so index i maps to the same texel.
                    for (int a = 0; a < pixels.Length; a++) masque[a] = pixels[a].r;
                    return masque;
                }
                finally { UnityEngine.Object.Destroy(image); }
            }
        }

        // Le dessin est teint de la couleur du niveau ; les yeux y ajoutent du blanc.
        // Lu une fois, rempli à la demande.
        public static bool Remplir(Texture2D texture, int niveau)
        {
            // Masks are read on the first fill only and then shared by all wolves.
            if (!lues)
            {
                lues = true;
                dessin = Lire("louve_marques.png");
                yeux = Lire("louve_yeux.png");
            }
            // Without the main mask nothing is written and the caller keeps its previous texture
            // content; the eye mask is optional.
            if (dessin == null || texture == null) return false;
            var couleur = Couleur(niveau);
            var pixels = new Color32[Taille * Taille];
            // Each texel is mask × level colour plus the eye mask as white, capped at 255: at
            // level 60 (pure red) a mask value 128 gives (128, 0, 0), and with an eye value 200 it
            // becomes (255, 200, 200).
            for (int i = 0; i < pixels.Length; i++)
            {
                float intensite = dessin[i];
                float blanc = yeux != null ? yeux[i] : 0f;
                pixels[i] = new Color32(
                    (byte)Mathf.Min(255, intensite * couleur.r + blanc),
                    (byte)Mathf.Min(255, intensite * couleur.g + blanc),
                    (byte)Mathf.Min(255, intensite * couleur.b + blanc), 255);
            }
            texture.SetPixels32(pixels);
            // Rebuilds the mipmaps and keeps the pixels readable for the next fill.
            texture.Apply(true, false);
            return true;
        }
    }

    // Maillage retravaillé : échine hérissée et/ou queues en chaîne ajoutées au maillage du jeu.
    // Les sommets ajoutés hors queue sont collés sur un seul os.
    public static class Silhouette
    {
        public static ConfigEntry<string> Forme;

        private static readonly string[] Axe =
            { "Pelvis", "Spine", "Spine1", "Spine2", "Neck", "Head" };

        private static readonly string[] ChaineQueue =
            { "Tail", "Tail1", "Tail2", "Tail3" };

        /// <summary>
        /// Built mesh plus the indices of the original tail bones in the renderer's bone array and
        /// one offset per copied tail, already expressed in the frame of the tail's parent bone.
        /// </summary>
        private class Modele { public Mesh Maillage; public int[] Queue; public Matrix4x4[] Ecarts; }
        private static readonly System.Collections.Generic.Dictionary<string, Modele> Faites =
            new System.Collections.Generic.Dictionary<string, Modele>();

        public static void Configurer(ConfigFile config)
        {
            Forme = config.Bind("Louve", "Silhouette", "TroisQueues", new ConfigDescription(
                "Shape of the she-wolf: TroisQueues (spiky back and three tails), Herissee (spiky " +
                "back), Jeu (the game's wolf).\nForme de la louve : TroisQueues (échine hérissée et " +
                "trois queues), Herissee (échine hérissée), Jeu (le loup du jeu).",
                new AcceptableValueList<string>("TroisQueues", "Herissee", "Jeu")));
        }

        public static void Appliquer(SkinnedMeshRenderer peau)
        {
            string ressource = Forme.Value == "TroisQueues" ? "louve_silhouette_d.bin"
                             : Forme.Value == "Herissee" ? "louve_silhouette_b.bin" : null;
            var origine = peau.sharedMesh;
            // A mesh that is not readable on the CPU cannot be copied, so the game mesh stays.
            if (ressource == null || origine == null || !origine.isReadable) return;
            // un maillage construit pour un maillage d'origine sert à toutes ses copies : le faire une fois suffit
            var cle = ressource + origine.GetInstanceID();
            Modele modele;
            if (!Faites.TryGetValue(cle, out modele))
            {
                try { modele = Construire(origine, peau.bones, ressource); }
                catch (Exception e) { Debug.LogWarning("[" + Hote.Nom + "] Silhouette de la louve impossible : " + e.Message); }
                // Stored even when null, so a shape that fails once stays off for that mesh
                // without a new attempt.
                Faites[cle] = modele;
            }
            if (modele == null) return;
            var os = peau.bones;
            if (modele.Ecarts.Length > 0)
            {
                // Each renderer gets its own tail transforms while the mesh is shared; their order
                // in bones must match the poses Construire appended: all copies after the original
                // bones, queue.Length per copy.
                var chaines = new System.Collections.Generic.List<Transform[]>();
                var liste = new System.Collections.Generic.List<Transform>(os);
                var depart = modele.Queue.Select(i => os[i]).ToArray();
                for (int q = 0; q < modele.Ecarts.Length; q++)
                {
                    var chaine = new Transform[depart.Length];
                    for (int b = 0; b < depart.Length; b++)
                    {
                        chaine[b] = new GameObject(string.Format("Louve_Queue{0}_{1}", q + 1, b)).transform;
                        // The first copied bone hangs under the real tail's parent and the others
                        // chain under it, mirroring the real tail.
                        chaine[b].SetParent(b == 0 ? depart[0].parent : chaine[b - 1], false);
                    }
                    chaines.Add(chaine);
                    liste.AddRange(chaine);
                }
                peau.bones = liste.ToArray();
                // QueuesLouve drives these transforms every LateUpdate and destroys them with
                // itself.
                peau.gameObject.AddComponent<QueuesLouve>().Demarrer(depart, chaines, modele.Ecarts);
            }
            peau.sharedMesh = modele.Maillage;
            // les extrémités tournées sortent du volume prévu : l'élargit sinon culling
            var volume = peau.localBounds;
            // Bounds.Expand grows the size by the amount given: a size of length 2 grows by 0.8,
            // that is 0.4 on each side.
            volume.Expand(volume.size.magnitude * 0.4f);
            peau.localBounds = volume;
        }

        /// <summary>
        /// Reads the binary shape resource and appends its vertices, weights, poses and triangles
        /// to copies of the original mesh data. Layout: version, base vertex count, three check
        /// vertices, tail count with one 3×4 matrix per tail, added vertices (position, normal, uv,
        /// donor index, status), then triangle indices. Returns null whenever the resource does not
        /// fit this mesh or skeleton.
        /// </summary>
        private static Modele Construire(Mesh origine, Transform[] os, string ressource)
        {
            using (var flux = typeof(Silhouette).Assembly.GetManifestResourceStream(ressource))
            {
                if (flux == null) return null;
                var bin = new System.IO.BinaryReader(flux);
                int version = bin.ReadInt32();
                int base0 = bin.ReadInt32();
                // The resource is tied to one mesh: version 2, same vertex count, a single submesh
                // and bones present.
                if (version != 2 || base0 != origine.vertexCount || origine.subMeshCount != 1 || os == null) return null;
                var sommets = new System.Collections.Generic.List<Vector3>(origine.vertices);
                var normales = new System.Collections.Generic.List<Vector3>(origine.normals);
                var uv = new System.Collections.Generic.List<Vector2>(origine.uv);
                var poids = new System.Collections.Generic.List<BoneWeight>(origine.boneWeights);
                var tangentes = new System.Collections.Generic.List<Vector4>(origine.tangents);
                var triangles = new System.Collections.Generic.List<int>(origine.triangles);
                var poses = new System.Collections.Generic.List<Matrix4x4>(origine.bindposes);
                var bases = poses.ToArray();
                bool avecTangentes = tangentes.Count == sommets.Count;
                if (normales.Count != sommets.Count || uv.Count != sommets.Count ||
                    poids.Count != sommets.Count || poses.Count != os.Length) return null;
                // Three stored vertices must sit within 1e-4 (squared 1e-8) of the mesh's own for
                // the data to count as fitting this mesh.
                for (int k = 0; k < 3; k++)
                {
                    int i = bin.ReadInt32();
                    var attendu = new Vector3(bin.ReadSingle(), bin.ReadSingle(), bin.ReadSingle());
                    if (!(i >= 0 && i < sommets.Count && (sommets[i] - attendu).sqrMagnitude <= 1e-8f)) return null;
                }
                // Index of each tail bone name in the bone array, -1 if absent; tails are copied
                // only when all four are found.
                var queue = ChaineQueue.Select(n => Array.FindIndex(os, o => o != null && o.name == n)).ToArray();
                var dansLAxe = os.Select(o => o != null && Axe.Contains(o.name)).ToArray();
                int nq = bin.ReadInt32();
                if (nq > 0 && queue.Any(i => i < 0)) return null;
                // chaque queue copiée reçoit ses propres poses, après celles des os d'origine
                var ecarts = new Matrix4x4[nq];
                int total = os.Length;
                // The parent of the first tail bone must itself be a skinned bone, as its bind
                // pose frames the offsets.
                int parent = nq > 0 ? Array.IndexOf(os, os[queue[0]].parent) : -1;
                if (nq > 0 && parent < 0) return null;
                for (int q = 0; q < nq; q++)
                {
                    var ecart = Matrix4x4.identity;
                    // Only the top three rows are stored; the bottom row stays that of the
                    // identity.
                    for (int r = 0; r < 3; r++)
                        for (int c = 0; c < 4; c++)
                            ecart[r, c] = bin.ReadSingle();
                    // The offset re-expressed in the parent bone's local frame, where QueuesLouve
                    // applies it to the first tail bone's local matrix.
                    ecarts[q] = bases[parent] * ecart * bases[parent].inverse;
                    // Each copied bone's bind pose undoes the offset first, so a vertex stored as
                    // the offset applied to a tail vertex gets the same bone-space position as
                    // that tail vertex.
                    foreach (int i in queue)
                        poses.Add(bases[i] * ecart.inverse);
                }
                for (int a = bin.ReadInt32(); a > 0; a--)
                {
                    sommets.Add(new Vector3(bin.ReadSingle(), bin.ReadSingle(), bin.ReadSingle()));
                    normales.Add(new Vector3(bin.ReadSingle(), bin.ReadSingle(), bin.ReadSingle()));
                    uv.Add(new Vector2(bin.ReadSingle(), bin.ReadSingle()));
                    int donneur = bin.ReadInt32();
                    // Status 0 binds the vertex to one axis bone, 1 to the donor's first bone, 2
                    // and above to copied tail number status - 1, whose bones start at total +
                    // (status - 2) × queue.Length.
                    int statut = bin.ReadInt32();
                    var w = poids[donneur];
                    poids.Add(statut >= 2 ? SurSaQueue(w, queue, total + (statut - 2) * queue.Length)
                                          : UnSeulOs(w, os, dansLAxe, statut == 0));
                    // Tangents are copied from the donor only when the original has one per
                    // vertex.
                    if (avecTangentes) tangentes.Add(tangentes[donneur]);
                }
                // Triangle indices may refer to original or added vertices; all go into the single
                // submesh.
                for (int a = bin.ReadInt32(); a > 0; a--) triangles.Add(bin.ReadInt32());
                var maillage = new Mesh { name = "Louve_Silhouette" };
                maillage.SetVertices(sommets);
                maillage.SetNormals(normales);
                maillage.SetUVs(0, uv);
                if (avecTangentes) maillage.SetTangents(tangentes);
                maillage.boneWeights = poids.ToArray();
                maillage.bindposes = poses.ToArray();
                maillage.SetTriangles(triangles, 0);
                maillage.RecalculateBounds();
                return new Modele { Maillage = maillage, Queue = queue, Ecarts = ecarts };
            }
        }

        // Sommet ajouté sur un seul os : pour l'axe, l'os de l'axe le plus influent, sinon le premier
        // ancêtre du premier os qui fait partie de l'axe ; hors axe, le premier os du donneur.
        private static BoneWeight UnSeulOs(BoneWeight p, Transform[] os, bool[] axe, bool surLAxe)
        {
            var idx = new[] { p.boneIndex0, p.boneIndex1, p.boneIndex2, p.boneIndex3 };
            var w = new[] { p.weight0, p.weight1, p.weight2, p.weight3 };
            int osRetenu = idx[0];
            if (surLAxe)
            {
                // The axis bone with the largest weight wins and a weight of 0 never counts: with
                // Spine1 at 0.6 and a leg bone at 0.4, Spine1 is kept.
                float meilleur = 0f; int choisi = -1;
                for (int i = 0; i < 4; i++)
                    if (w[i] > meilleur && idx[i] >= 0 && idx[i] < axe.Length && axe[idx[i]])
                    { meilleur = w[i]; choisi = idx[i]; }
                // The fallback walk starts at the first bone itself and climbs parents until it
                // meets an axis bone of this skeleton.
                for (var t = os[idx[0]]; choisi < 0 && t != null; t = t.parent)
                {
                    int i = Array.IndexOf(os, t);
                    if (i >= 0 && axe[i]) choisi = i;
                }
                // If nothing is found, or the vertex is off the axis, the donor's first bone is
                // kept.
                if (choisi >= 0) osRetenu = choisi;
            }
            // All influence goes to one bone; the other slots stay at weight 0.
            return new BoneWeight { boneIndex0 = osRetenu, weight0 = 1f };
        }

        // Sommet ajouté sur une queue copiée : chaque os de la queue d'origine devient sa copie,
        // tout autre os devient la base de la copie.
        private static BoneWeight SurSaQueue(BoneWeight p, int[] queue, int premier)
        {
            // Bones outside the tail give -1, raised to 0, which is the copy's base. With premier
            // 60, Tail2 maps to 62 and Pelvis to 60; weights are kept as they are.
            Func<int, int> versCopie = i => premier + Mathf.Max(0, Array.IndexOf(queue, i));
            return new BoneWeight
            {
                boneIndex0 = versCopie(p.boneIndex0), weight0 = p.weight0,
                boneIndex1 = versCopie(p.boneIndex1), weight1 = p.weight1,
                boneIndex2 = versCopie(p.boneIndex2), weight2 = p.weight2,
                boneIndex3 = versCopie(p.boneIndex3), weight3 = p.weight3,
            };
        }

        // Diagnostic de construction.
        public static string Bilan(SkinnedMeshRenderer peau, string ressource)
        {
            // Builds a fresh mesh outside the cache, so the result reflects the resource as it is
            // now.
            var modele = Construire(peau.sharedMesh, peau.bones, ressource);
            if (modele == null) return ressource + " : refusé";
            var os = peau.bones;
            var poids = modele.Maillage.boneWeights;
            int @base = peau.sharedMesh.vertexCount;
            // Added vertices are those past the original count, grouped by their first bone;
            // indices past the original bones are named by tail copy, four bones per copy as in
            // ChaineQueue.
            var ajouts = Enumerable.Range(@base, poids.Length - @base)
                .GroupBy(i => poids[i].boneIndex0 < os.Length ? os[poids[i].boneIndex0].name
                                                              : "queue ajoutée " + ((poids[i].boneIndex0 - os.Length) / 4 + 1))
                .Select(g => g.Key + " x" + g.Count());
            var bilan = string.Format("{0} : {1} sommets, {2} poses, {3} queues ; sommets ajoutés par os : {4}",
                ressource, modele.Maillage.vertexCount, modele.Maillage.bindposes.Length, modele.Ecarts.Length,
                string.Join(", ", ajouts));
            // The mesh served only to be counted.
            UnityEngine.Object.Destroy(modele.Maillage);
            return bilan;
        }
    }

    /// <summary>
    /// Harmony postfix on Hud.Awake; the check keeps a second LouveHud from being added to the same
    /// object.
    /// </summary>
    [HarmonyPatch(typeof(Hud), "Awake")]
    public static class LouveHud_Patch
    {
        public static void Postfix(Hud __instance)
        {
            if (__instance.GetComponent<LouveHud>() == null)
                __instance.gameObject.AddComponent<LouveHud>();
        }
    }

    // Queues copiées : chaque copie suit la vraie queue, sa base décalée par un écart fixe.
    // LateUpdate : après l'animation.
    public class QueuesLouve : MonoBehaviour
    {
        /// <summary>
        /// Real tail bones in ChaineQueue order; chaines[q][b] copies vraie[b].
        /// </summary>
        private Transform[] vraie;
        private System.Collections.Generic.List<Transform[]> chaines;
        private Matrix4x4[] ecarts;

        /// <summary>
        /// Places the copies at once so they are right before the first frame is drawn.
        /// </summary>
        public void Demarrer(Transform[] queue, System.Collections.Generic.List<Transform[]> copies,
                             Matrix4x4[] rotations)
        { vraie = queue; chaines = copies; ecarts = rotations; LateUpdate(); }

        private void LateUpdate()
        {
            // Does nothing once the real tail base is gone.
            if (vraie == null || vraie.Length == 0 || vraie[0] == null) return;
            for (int q = 0; q < chaines.Count; q++)
            {
                var chaine = chaines[q];
                // rotation-seule : des os animés en échelle renverraient les copies dans tous les sens
                var rotation = ecarts[q] * Matrix4x4.TRS(vraie[0].localPosition, vraie[0].localRotation,
                                                         Vector3.one);
                // Column 3 is the translation; columns 2 and 1 give forward and up for the
                // rotation, so only the base of each copy is offset.
                chaine[0].localPosition = rotation.GetColumn(3);
                chaine[0].localRotation = Quaternion.LookRotation(rotation.GetColumn(2), rotation.GetColumn(1));
                // Scale is taken unchanged from the real bone, outside the offset.
                chaine[0].localScale = vraie[0].localScale;
                for (int i = 1; i < chaine.Length; i++)
                {
                    // Past the base, each copied bone takes the real bone's local pose unchanged,
                    // so the copies bend exactly like the tail.
                    chaine[i].localPosition = vraie[i].localPosition;
                    chaine[i].localRotation = vraie[i].localRotation;
                    chaine[i].localScale = vraie[i].localScale;
                }
            }
        }

        private void OnDestroy()
        {
            if (chaines == null) return;
            // Destroying the base destroys the whole chain below it.
            foreach (var chaine in chaines)
                if (chaine[0] != null)
                    UnityEngine.Object.Destroy(chaine[0].gameObject);
        }
    }

    // Clip de l'animateur joué par-dessus (PlayableGraph), étiré sur la durée voulue,
    // avec un fondu d'entrée et de sortie.
    public class ClipLouve
    {
        /// <summary>
        /// A default graph is invalid, so this is false before the first Jouer and after Arreter.
        /// </summary>
        public bool EnCours { get { return graphe.IsValid(); } }

        public bool Jouer(Animator animateur, string nomDuClip, float dureeVoulue)
        {
            // Any clip still playing is stopped first, so one ClipLouve drives one clip at a time.
            Arreter();
            var clip = animateur != null && animateur.runtimeAnimatorController != null
                ? animateur.runtimeAnimatorController.animationClips.FirstOrDefault(c => c != null && c.name == nomDuClip)
                : null;
            // Refuses durations of 0.1 s or less, and a clip not found by name in the animator
            // controller.
            if (clip == null || dureeVoulue <= 0.1f) return false;
            try
            {
                graphe = UnityEngine.Playables.PlayableGraph.Create("LouveClip");
                graphe.SetTimeUpdateMode(UnityEngine.Playables.DirectorUpdateMode.GameTime);
                sortie = UnityEngine.Animations.AnimationPlayableOutput.Create(graphe, "Louve", animateur);
                var jouable = UnityEngine.Animations.AnimationClipPlayable.Create(graphe, clip);
                jouable.SetApplyFootIK(false);
                // Speed stretches the clip over the wanted time: a 2 s clip over 4 s plays at 0.5.
                jouable.SetSpeed(clip.length / dureeVoulue);
                sortie.SetSourcePlayable(jouable);
                // Starts at weight 0; only Suivre raises it, so the clip has no visible effect
                // until that is called.
                sortie.SetWeight(0f);
                graphe.Play();
                debut = Time.time;
                duree = dureeVoulue;
                return true;
            }
            catch (Exception e)
            {
                Debug.LogWarning("[" + Hote.Nom + "] Clip " + nomDuClip + " impossible : " + e.Message);
                // A half-built graph is destroyed before reporting failure.
                Arreter();
                return false;
            }
        }

        /// <summary>
        /// Must be called each frame: updates the blend weight and destroys the graph once the
        /// duration has passed.
        /// </summary>
        public void Suivre()
        {
            if (!graphe.IsValid()) return;
            float ecoule = Time.time - debut;
            if (ecoule > duree) { Arreter(); return; }
            // Fade-in ramp times inverted fade-out ramp, both clamped by SmoothStep. With duree 2:
            // at 0.15 s it is 0.5 × 1 = 0.5, at 1.8 s it is 1 × (1 - 0.5) = 0.5.
            float poids = Mathf.SmoothStep(0f, 1f, ecoule / FonduEntree)
                        * (1f - Mathf.SmoothStep(0f, 1f, (ecoule - (duree - FonduSortie)) / FonduSortie));
            sortie.SetWeight(poids);
        }

        public void Arreter()
        {
            if (graphe.IsValid()) graphe.Destroy();
        }

        private const float FonduEntree = 0.3f;
        private const float FonduSortie = 0.4f;
        private UnityEngine.Playables.PlayableGraph graphe;
        private UnityEngine.Animations.AnimationPlayableOutput sortie;
        private float debut, duree;
    }
}
