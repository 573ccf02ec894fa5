/*
 * Gives shared MelvoLin code the host's values. The name and prefab container come from
 * SheWolfPlugin, the ring colour is fixed, and the effects mixer group is looked up lazily and
 * then cached.
 */
using UnityEngine;
using UnityEngine.Audio;

namespace MelvoLin
{
    public static class Hote
    {
        public static string Nom { get { return SheWolf.SheWolfPlugin.PluginName; } }

        private static AudioMixerGroup groupeEffets;

        /// <summary>Le conteneur de prefabriqués, déclaré dans le plugin hôte.</summary>
        public static Transform Conteneur()
        {
            return SheWolf.SheWolfPlugin.Conteneur();
        }

        public static Color CouleurAnneau { get { return new Color(0.91f, 0.77f, 0.35f); } }

        public static AudioMixerGroup GroupeEffets
        {
            get
            {
                // Before ObjectDB exists this returns the still-null cache. A search that finds
                // nothing also leaves it null, so each later read tries again.
                if (groupeEffets != null || ObjectDB.instance == null)
                {
                    return groupeEffets;
                }
                // Candidates are tried in order, and the first whose shared item data yields a
                // mixer group is kept.
                string[] noms = { "Club", "AxeStone", "SwordBronze" };
                foreach (string nom in noms)
                {
                    ItemDrop item = ObjectDB.instance.GetItemPrefab(nom)?.GetComponent<ItemDrop>();
                    if (item != null)
                    {
                        groupeEffets = Outils3D.GroupeAudio(item.m_itemData.m_shared);
                        if (groupeEffets != null)
                        {
                            break;
                        }
                    }
                }
                return groupeEffets;
            }
        }
    }
}
