using System.Collections.Generic;
using UnityEngine;

namespace MelvoLin;

/// <summary>Constructeur de maillages : sommets, normales, coordonnées et parties
/// (matériaux), plus quelques primitives. Les maillages engendrés ont des tangentes,
/// pour les shaders à texture de normales.</summary>
public class Maillage
{
    private readonly List<Vector3> sommets = [];
    private readonly List<Vector3> normales = [];
    private readonly List<Vector2> uvs = [];
    private readonly List<List<int>> parties = [];

    /// <summary>
    /// Adds empty submeshes up to the index, so parts can be filled in any order; gaps become empty
    /// submeshes.
    /// </summary>
    private List<int> Partie(int index)
    {
        while (parties.Count <= index)
            parties.Add([]);
        return parties[index];
    }

    private int Sommet(Vector3 p, Vector3 n, Vector2 uv)
    {
        sommets.Add(p);
        normales.Add(n.normalized);
        uvs.Add(uv);
        // Returns the index of the new vertex; every primitive relies on it growing from the
        // current count.
        return sommets.Count - 1;
    }

    /// <summary>Tube le long d'une courbe : à chaque centre, une section dont <paramref name="rx"/> et
    /// <paramref name="ry"/> sont les demi-axes le long des repères <paramref name="droites"/> et
    /// <paramref name="hauts"/>.</summary>
    public void Tube(int partie,
        IList<Vector3> centres, IList<Vector3> droites, IList<Vector3> hauts,
        IList<float> rx, IList<float> ry, int cotes, float exposant,
        bool fermerDebut, bool fermerFin)
    {
        List<int> tri = Partie(partie);
        int anneaux = centres.Count;
        int premier = sommets.Count;
        // Superellipse parameterisation: |cos|^(2/e). With e = 2 this is a plain circle; e = 4
        // gives a rounded square.
        float invExp = 2f / exposant;

        for (int a = 0; a < anneaux; a++)
        {
            // cotes + 1 vertices per ring: the seam vertex is duplicated so U can run from 0 to 1
            // without wrapping.
            for (int c = 0; c <= cotes; c++)
            {
                float theta = Mathf.PI * 2f * c / cotes;
                float cos = Mathf.Cos(theta), sin = Mathf.Sin(theta);
                // Superellipse : exposant 2 = ellipse, plus grand = plus carré.
                float x = Mathf.Sign(cos) * Mathf.Pow(Mathf.Abs(cos), invExp);
                float y = Mathf.Sign(sin) * Mathf.Pow(Mathf.Abs(sin), invExp);
                Vector3 position = centres[a] + droites[a] * (x * rx[a]) + hauts[a] * (y * ry[a]);
                // Gradient of |x|^e + |y|^e scaled by the half-axes gives the true surface normal;
                // the 1e-5 floor avoids dividing by zero on a flat axis.
                float gx = Mathf.Sign(x) * Mathf.Pow(Mathf.Abs(x), exposant - 1f) / Mathf.Max(rx[a], 1e-5f);
                float gy = Mathf.Sign(y) * Mathf.Pow(Mathf.Abs(y), exposant - 1f) / Mathf.Max(ry[a], 1e-5f);
                Vector3 normale = droites[a] * gx + hauts[a] * gy;
                // At a collapsed section (zero gradient) falls back to the radial direction. V
                // spreads over the rings; one ring gives V = 0.
                Sommet(position, normale.sqrMagnitude > 1e-12f ? normale : droites[a] * cos + hauts[a] * sin,
                    new Vector2(c / (float)cotes, a / (float)Mathf.Max(1, anneaux - 1)));
            }
        }

        for (int a = 0; a < anneaux - 1; a++)
        for (int c = 0; c < cotes; c++)
        {
            // Ring stride is cotes + 1, because of the duplicated seam vertex.
            int i = premier + a * (cotes + 1) + c;
            int j = i + cotes + 1;
            tri.AddRange([i, i + 1, j, i + 1, j + 1, j]);
        }

        if (fermerDebut)
            Bouchon(tri, premier, cotes, centres[0], -Vector3.Cross(droites[0], hauts[0]), true);
        if (fermerFin)
            Bouchon(tri, premier + (anneaux - 1) * (cotes + 1), cotes, centres[anneaux - 1], Vector3.Cross(droites[anneaux - 1], hauts[anneaux - 1]), false);
    }

    private void Bouchon(List<int> tri, int anneau, int cotes, Vector3 centre, Vector3 normale, bool debut)
    {
        int centreIdx = Sommet(centre, normale, new Vector2(0.5f, 0.5f));
        int[] bord = new int[cotes + 1];
        // Rim texture coordinates go round the circle of radius 0.5 about the centre's.
        for (int c = 0; c <= cotes; c++)
        {
            float theta = Mathf.PI * 2f * c / cotes;
            bord[c] = Sommet(sommets[anneau + c], normale, new Vector2(0.5f + 0.5f * Mathf.Cos(theta), 0.5f + 0.5f * Mathf.Sin(theta)));
        }
        for (int c = 0; c < cotes; c++)
            tri.AddRange(debut ? [bord[c + 1], bord[c], centreIdx] : [bord[c], bord[c + 1], centreIdx]);
    }

    /// <summary>Grille de sommets (lignes × colonnes) à normale uniforme. Les
    /// coordonnées de texture suivent la grille.</summary>
    public void Grille(int partie, Vector3[,] points, Vector3 normale)
    {
        List<int> tri = Partie(partie);
        int lignes = points.GetLength(0), colonnes = points.GetLength(1);
        int premier = sommets.Count;
        for (int a = 0; a < lignes; a++)
        for (int c = 0; c < colonnes; c++)
            Sommet(points[a, c], normale, new Vector2(c / (float)(colonnes - 1), a / (float)(lignes - 1)));
        for (int a = 0; a < lignes - 1; a++)
        for (int c = 0; c < colonnes - 1; c++)
        {
            int i = premier + a * colonnes + c;
            int j = i + colonnes;
            tri.AddRange([i, i + 1, j, i + 1, j + 1, j]);
        }
    }

    /// <summary>Disque à normale uniforme, centré sur <paramref name="centre"/>.</summary>
    public void Disque(int partie, Vector3 centre, Vector3 droite, Vector3 haut, float rayon, int cotes)
    {
        List<int> tri = Partie(partie);
        Vector3 normale = Vector3.Cross(droite, haut);
        // The normal is not normalized here, but Sommet normalizes it; the winding faces droite ×
        // haut.
        int centreIdx = Sommet(centre, normale, new Vector2(0.5f, 0.5f));
        int premier = sommets.Count;
        for (int k = 0; k <= cotes; k++)
        {
            float theta = Mathf.PI * 2f * k / cotes;
            Sommet(centre + (droite * Mathf.Cos(theta) + haut * Mathf.Sin(theta)) * rayon, normale,
                new Vector2(0.5f + 0.5f * Mathf.Cos(theta), 0.5f + 0.5f * Mathf.Sin(theta)));
        }
        for (int k = 0; k < cotes; k++)
            tri.AddRange([premier + k, premier + k + 1, centreIdx]);
    }

    public Mesh Creer(string nom)
    {
        Mesh maillage = new() { name = nom };
        maillage.SetVertices(sommets);
        maillage.SetNormals(normales);
        maillage.SetUVs(0, uvs);
        // One submesh per part index, matched by position to the material array given to the
        // renderer.
        maillage.subMeshCount = parties.Count;
        for (int i = 0; i < parties.Count; i++)
            maillage.SetTriangles(parties[i], i);
        // Tangentes à partir des normales et des UV, pour les shaders à texture de normales.
        maillage.RecalculateTangents();
        maillage.RecalculateBounds();
        return maillage;
    }

    /// <summary>Repères le long d'une courbe, pour transporter les sections du tube. Le repère
    /// vient de la direction <paramref name="reference"/> quand c'est possible, sinon de la
    /// verticale : c'est elle qui fixe l'orientation des demi-axes le long du tube.</summary>
    public static void Reperes(IList<Vector3> centres, Vector3 reference, out Vector3[] droites, out Vector3[] hauts)
    {
        int n = centres.Count;
        droites = new Vector3[n];
        hauts = new Vector3[n];
        for (int i = 0; i < n; i++)
        {
            // Central difference inside the curve, one-sided difference at both ends; two
            // coincident neighbours give a zero tangent.
            Vector3 tangente = (centres[Mathf.Min(n - 1, i + 1)] - centres[Mathf.Max(0, i - 1)]).normalized;
            Vector3 droite = Vector3.Cross(reference, tangente);
            // The reference is parallel to the tangent, so up is used instead; if the curve is
            // also vertical, droite stays zero.
            if (droite.sqrMagnitude < 1e-8f)
                droite = Vector3.Cross(Vector3.up, tangente);
            droite.Normalize();
            droites[i] = droite;
            hauts[i] = Vector3.Cross(tangente, droite).normalized;
        }
    }
}
