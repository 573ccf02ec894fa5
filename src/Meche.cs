/*
 * Builds a comb of hair strands lying on the skull of a skinned mesh and attaches the result to
 * the head bone as its own object. It takes the skin's triangles and caller-supplied world-space
 * vertex positions. From the ear and eye bones it derives a skull frame and a scale. Each strand
 * is routed over the skin by casting rays down and snapping to the nearest triangles, then swept
 * into a tube. Configurer must run before Construire, which reads Active and CouleurHex, and the
 * two materials are built once and cached in a static field.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace MelvoLin {

    // ============================================================
    //  La mèche brune sur la tête de la louve
    //  Elle sert à distinguer la louve des loups du jeu.
    //  Un peigne de 40 brins posés sur la peau du crâne (os "Head").
    // ============================================================
    public static class Meche {
        public static ConfigEntry<bool> Active;
        public static ConfigEntry<string> CouleurHex;
        /// <summary>
        /// Stays null until ObjectDB exists; once filled, later changes to CouleurHex no longer
        /// affect the materials.
        /// </summary>
        private static Material[] materiaux;

        public static void Configurer(ConfigFile config) {
            Active = config.Bind("Louve", "Meche", true, "Brown lock of hair on the she-wolf's head (to tell her apart from the game's wolves).\nMèche brune sur la tête de la louve (pour la distinguer des loups du jeu).");
            CouleurHex = config.Bind("Louve", "CouleurMecheHex", "#5A2E17", "Colour of the she-wolf's lock of hair (chestnut brown).\nCouleur de la mèche de la louve (brun châtain).");
        }

        // Brun châtain (#5A2E17), avec un reflet plus clair.
        private static Material[] Materiaux() {
            // While ObjectDB.instance is missing this returns null, and Construire then gives up
            // without building anything.
            if (materiaux != null || ObjectDB.instance == null) {
                return materiaux;
            }
            var brun = Outils3D.Couleur(CouleurHex.Value, new Color(0.35f, 0.18f, 0.09f));
            // Entry 0 is the base brown; entry 1 is the same brown moved halfway toward a light
            // tan.
            materiaux = new[] {
                Outils3D.Materiau(ObjectDB.instance, "Louve_Meche", brun, 0.42f, 0f),
                Outils3D.Materiau(ObjectDB.instance, "Louve_Meche_Reflet", Color.Lerp(brun, new Color(0.72f, 0.45f, 0.25f), 0.5f), 0.5f, 0f)
            };
            return materiaux;
        }

        /// <summary>
        /// Construit la mèche sur le crâne de la louve. "avant" = le sens du museau en espace monde.
        /// La mesh est attachée à la tête (coordonnées locales à l'os).
        /// </summary>
        /// Retourne le GameObject de la mèche, null si la peau ou le squelette manquent.
        public static GameObject Construire(SkinnedMeshRenderer peau, Vector3[] sommets, Transform tete, Vector3 avant, int calque) {
            var mate = Materiaux();
            var maillagePeau = peau != null ? peau.sharedMesh : null;
            // The mesh must be readable because its triangle list is read below; the vertex
            // positions come from the separate sommets array.
            if (!Active.Value || maillagePeau == null || !maillagePeau.isReadable || tete == null || sommets == null || mate == null) {
                return null;
            }

            // Repère local du crâne (origine au crâne)
            var origine = tete.position;
            var haut = Vector3.up;
            // Forward is flattened onto the horizontal plane. If avant is vertical or zero,
            // normalized yields a zero vector, which the 0.5 test catches, and world forward is
            // used instead.
            Vector3 av = Vector3.ProjectOnPlane(avant, haut).normalized;
            if (av.sqrMagnitude < 0.5f) {
                av = Vector3.forward;
            }
            // In Unity's left-handed axes, Cross(up, forward) points to the right, so x grows
            // toward the right of the muzzle.
            var droite = Vector3.Cross(haut, av);
            // VersMonde turns skull-local (right, up, forward) coordinates into world space;
            // VersCrane is its inverse.
            Vector3 VersMonde(float x, float y, float z) => origine + droite * x + haut * y + av * z;
            Vector3 VersCrane(Vector3 p) => new Vector3(Vector3.Dot(p - origine, droite), Vector3.Dot(p - origine, haut), Vector3.Dot(p - origine, av));

            // Gabarit du squelette : oreilles (os "ear"), yeux (os "eye")
            var oreilles = Os(tete, "ear").Select(o => VersCrane(o.position)).ToList();
            var yeux = Os(tete, "eye").Select(o => VersCrane(o.position)).ToList();
            if (oreilles.Count == 0 || yeux.Count == 0) {
                Debug.LogWarning("[" + Hote.Nom + "] Mèche de la louve : oreilles ou yeux introuvables dans le squelette.");
                return null;
            }
            // Example: ears at z = 0.04 and eye at z = 0.13 give depth 0.09 and scale 1. An eye at
            // or behind the ears is clamped to depth 0.04, about scale 0.44.
            var zOreilles = oreilles.Average(o => o.z);                // profondeur des oreilles
            // The eye with the largest x, the furthest to the right; its x sets the half-width of
            // the comb.
            var oeil = yeux.OrderByDescending(o => o.x).First();       // l'œil droit
            var profondeur = Mathf.Max(0.04f, oeil.z - zOreilles);     // profondeur totale crâne -> œil
            var echelle = profondeur / 0.09f;                          // gabarit de la maquette

            // Triangles de la peau proches du crâne (0.6 m)
            var tri = maillagePeau.triangles;
            var proches = new List<int>();
            // A triangle is kept when any corner lies within 0.6 m of the skull (0.36 is 0.6
            // squared). Its index into tri is stored, and both searches below scan only these.
            for (int i = 0; i < tri.Length; i += 3) {
                if ((sommets[tri[i]] - origine).sqrMagnitude < 0.36f
                    || (sommets[tri[i + 1]] - origine).sqrMagnitude < 0.36f
                    || (sommets[tri[i + 2]] - origine).sqrMagnitude < 0.36f) {
                    proches.Add(i);
                }
            }

            // Centre de la tête, entre les oreilles et les yeux
            var centreTete = VersMonde(0f, ((oreilles.Average(o => o.y) + oeil.y) * 0.5f) - 0.02f * echelle, (zOreilles + oeil.z) * 0.5f);

            // Le peigne : 40 brins de longueurs variées.
            var rng = new System.Random(7);
            var mailles = new Maillage();
            int brins = 0;
            for (int k = 0; k < 40; k++) {                              // un peigne de 40 brins en éventail
                // Spreads the strands evenly: k = 0 gives -1, k = 39 gives +1, so the ends of the
                // fan lean most.
                float x = ((k / 39f) * 2f) - 1f;                        // -1 .. +1
                // The root is found by a downward ray a little ahead of the ears; if the ray
                // misses the skin, the strand is skipped.
                if (!ChercherBas(x * 0.5f * oeil.x + Aleat(rng) * 0.1f * oeil.x, zOreilles + profondeur * (0.16f + 0.14f * (float)rng.NextDouble() + 0.08f * Mathf.Abs(x)), out var pDep, out _)) {
                    continue;
                }
                // If no skin lies under the middle control point, the midpoint between root and
                // eye is used, raised by 0.03 × scale.
                if (!ChercherBas(oeil.x * (0.25f + 0.2f * x + Aleat(rng) * 0.1f), oeil.z - profondeur * (0.18f - 0.05f * Aleat(rng)), out var pMil, out _)) {
                    pMil = (pDep + VersMonde(oeil.x, oeil.y, oeil.z)) * 0.5f + haut * 0.03f * echelle;
                }
                // The tip is placed freely near the eye without a ray; the snapping loop below
                // pulls it onto the skin.
                var bout = VersMonde(oeil.x * (1f + 0.28f * x + Aleat(rng) * 0.12f), oeil.y - profondeur * (0.02f + 0.12f * (float)rng.NextDouble()) + 0.04f * profondeur * x, oeil.z + profondeur * (0.06f + 0.1f * (float)rng.NextDouble()));
                var ligne = new List<Vector3>();
                var normales = new List<Vector3>();
                var demiLargeurs = new List<float>();
                var epaisseurs = new List<float>();
                var precedent = pDep;
                var ppPrecedent = pDep;
                // Samples 19 points of the quadratic Bézier curve root → middle → tip, for t from
                // 0 to 1.
                for (int i = 0; i <= 18; i++) {
                    float t = i / 18f;
                    var courbe = ((1f - t) * (1f - t) * pDep) + (2f * (1f - t) * t * pMil) + (t * t * bout);
                    // The strand stops at the first point with no skin nearby, or where the
                    // snapped point jumps more than max(0.02 × scale, three curve steps) from the
                    // previous one. This keeps a strand from leaping onto another part of the
                    // mesh. The first sample is never jump-checked.
                    if (!Poser(courbe, out var p, out var n) || (i > 0 && (Vector3.Distance(p, ppPrecedent) > Mathf.Max(0.02f * echelle, 3f * Vector3.Distance(courbe, precedent))))) {
                        break;                                           // hors de la peau ou saut trop grand
                    }
                    precedent = courbe;
                    ppPrecedent = p;
                    // Height above the skin: 0.0045 × scale at the root, about 0.0113 × scale near
                    // t ≈ 0.38, then back to 0.0045 × scale at the tip, where sin(π) = 0.
                    float lift = (0.0045f + 0.008f * Mathf.Sin(Mathf.PI * Mathf.Min(1f, t * 1.3f)) * (1f - 0.4f * t)) * echelle;
                    ligne.Add(p + n * lift);
                    normales.Add(n);
                    // The half-width narrows from 0.0026 to 0.0006 (times scale) toward the tip,
                    // and the thickness is 2.6 times the half-width.
                    float demi = Mathf.Lerp(0.0026f, 0.0006f, Mathf.Pow(t, 0.85f)) * echelle; // demi-largeur
                    float epais = demi * 2.6f;
                    demiLargeurs.Add(demi);
                    epaisseurs.Add(epais);
                }
                // Strands cut short by the break above are dropped when they keep fewer than 4
                // points.
                if (ligne.Count < 4) {
                    continue;                                            // pas assez de points pour un brin
                }
                var cotes = new List<Vector3>();
                for (int i = 0; i < ligne.Count; i++) {
                    // The tangent is a central difference, one-sided at the two ends.
                    var tg = (ligne[Mathf.Min(ligne.Count - 1, i + 1)] - ligne[Mathf.Max(0, i - 1)]).normalized;
                    var e = Vector3.Cross(normales[i], tg);
                    // A normal parallel to the tangent gives a zero cross product, so the skull's
                    // right axis stands in.
                    if (e.sqrMagnitude < 1e-8f) {
                        e = droite;
                    }
                    e.Normalize();
                    cotes.Add(e);
                    // Recomputes the normal so that tangent, side and normal form an orthonormal
                    // frame for the tube.
                    normales[i] = Vector3.Cross(tg, e).normalized;
                }
                // The first argument is 1 for strands 1, 4, 7, … and 0 for the rest; these values
                // match the two entries of the material array.
                mailles.Tube(k % 3 == 1 ? 1 : 0, ligne, cotes, normales, epaisseurs, demiLargeurs, 6, 2.4f, true, true);
                brins++;
            }
            // Returns null when no strand survived, rather than an empty object.
            if (brins == 0) {
                Debug.LogWarning("[" + Hote.Nom + "] Mèche de la louve : aucun brin posé sur le crâne.");
                return null;
            }

            // Fabrication - coordonnées locales à la TÊTE, la mèche suit donc la tête de la louve
            var plaque = mailles.Creer("Louve_Meche");
            // The strands were built in world space. They are moved into the head bone's space so
            // the lock follows the head's animation; bounds and tangents are recalculated after
            // vertices and normals are reassigned.
            var positions = plaque.vertices;
            var nor = plaque.normals;
            for (int i = 0; i < positions.Length; i++) {
                positions[i] = tete.InverseTransformPoint(positions[i]);
                nor[i] = tete.InverseTransformDirection(nor[i]).normalized;
            }
            plaque.vertices = positions;
            plaque.normals = nor;
            plaque.RecalculateBounds();
            plaque.RecalculateTangents();
            // Created as a child of tete, with both materials.
            var objet = Outils3D.Objet("Louve_Meche", plaque, mate, tete);
            objet.layer = calque;
            Debug.Log($"[{Hote.Nom}] Mèche de louve : os {tete.name}, {brins}/40 brins posés, {proches.Count} triangles de peau, " +
                      $"oreilles z={zOreilles:0.000}, œil droit {oeil.ToString("F3")}, échelle x{echelle:0.00}");
            return objet;

            // Point de peau le plus proche d'un point donné
            bool Poser(Vector3 cible, out Vector3 point, out Vector3 normale) {
                float distMin = float.MaxValue;
                point = Vector3.zero;
                normale = Vector3.zero;
                foreach (var i in proches) {
                    var a = sommets[tri[i]];
                    var b = sommets[tri[i + 1]];
                    var c = sommets[tri[i + 2]];
                    var ici = PointTriangle(cible, a, b, c);
                    float distance = (ici - cible).sqrMagnitude;
                    if (distance >= distMin) continue;
                    distMin = distance;
                    point = ici;
                    normale = Vector3.Cross(b - a, c - a).normalized;
                }
                // This only happens when no triangle was close enough to the skull.
                if (distMin == float.MaxValue) {
                    return false;
                }
                // Winding order is not trusted: the normal is flipped to point away from the
                // head's centre.
                if (Vector3.Dot(normale, point - centreTete) < 0f) {
                    normale = -normale;
                }
                return true;
            }

            // Premier triangle de peau touché par un rayon tiré vers le bas, depuis 0.6 m au-dessus du crâne
            bool ChercherBas(float xLocal, float zLocal, out Vector3 point, out Vector3 normale) {
                const float hauteur = 0.6f;
                var origineRayon = VersMonde(xLocal, hauteur, zLocal);
                var versLeBas = -haut;
                float meilleur = float.MaxValue;
                point = Vector3.zero;
                normale = Vector3.zero;
                foreach (var i in proches) {
                    var a = sommets[tri[i]];
                    var b = sommets[tri[i + 1]];
                    var c = sommets[tri[i + 2]];
                    var ab = b - a;
                    var ac = c - a;
                    var h = Vector3.Cross(versLeBas, ac);
                    var det = Vector3.Dot(ab, h);
                    // A determinant near zero means the ray runs parallel to the triangle's plane.
                    if (Mathf.Abs(det) < 1e-10f) continue;
                    var invDet = 1f / det;
                    var s = origineRayon - a;
                    var u = invDet * Vector3.Dot(s, h);
                    // u and v are barycentric coordinates; the hit lies inside the triangle only
                    // when u ≥ 0, v ≥ 0 and u + v ≤ 1.
                    if (u < 0f || u > 1f) continue;
                    var q = Vector3.Cross(s, ab);
                    var v = invDet * Vector3.Dot(versLeBas, q);
                    if (v < 0f || u + v > 1f) continue;
                    var t = invDet * Vector3.Dot(ac, q);
                    // t ≤ 0 is a hit above the ray origin; t ≥ meilleur is farther than a hit
                    // already found.
                    if (t <= 0f || t >= meilleur) continue;
                    meilleur = t;
                    point = origineRayon + versLeBas * t;
                    normale = Vector3.Cross(ab, ac).normalized;
                }
                if (meilleur == float.MaxValue) {
                    return false;
                }
                // The normal is turned to face up, matching a surface seen from above.
                if (Vector3.Dot(normale, haut) < 0f) {
                    normale = -normale;
                }
                return true;
            }

            // Uniform value in [-0.5, 0.5).
            float Aleat(System.Random r) { return (float)r.NextDouble() - 0.5f; }
        }

        // Point du triangle le plus proche d'un point donné
        private static Vector3 PointTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c) {
            var ab = b - a;
            var ac = c - a;
            var ap = p - a;
            var d1 = Vector3.Dot(ab, ap);
            var d2 = Vector3.Dot(ac, ap);
            if (d1 <= 0f && d2 <= 0f) return a;
            var bp = p - b;
            var d3 = Vector3.Dot(ab, bp);
            var d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0f && d4 <= d3) return b;
            var vc = d1 * d4 - d3 * d2;
            if (vc <= 0f && d1 >= 0f && d3 <= 0f) return a + ab * (d1 / (d1 - d3));
            var cp = p - c;
            var d5 = Vector3.Dot(ab, cp);
            var d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0f && d5 <= d6) return c;
            var vb = d5 * d2 - d1 * d6;
            if (vb <= 0f && d2 >= 0f && d6 <= 0f) return a + ac * (d2 / (d2 - d6));
            var va = d3 * d6 - d5 * d4;
            if (va <= 0f && (d4 - d3) >= 0f && (d5 - d6) >= 0f) return b + (c - b) * ((d4 - d3) / ((d4 - d3) + (d5 - d6)));
            var inv = 1f / (va + vb + vc);
            return a + ab * (vb * inv) + ac * (vc * inv);
        }

        /// <summary>
        /// Searches every descendant, inactive ones included, whose name contains mot in any case.
        /// It skips the head itself and any name containing "_end".
        /// </summary>
        private static IEnumerable<Transform> Os(Transform tete, string mot) {
            return tete.GetComponentsInChildren<Transform>(true).Where(o => o != tete && o.name.IndexOf(mot, System.StringComparison.OrdinalIgnoreCase) >= 0 && o.name.IndexOf("_end", System.StringComparison.OrdinalIgnoreCase) < 0);
        }
    }
}
