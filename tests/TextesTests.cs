/*
 * Tests that Textes supplies the mod's words and that the game's Localization registers them: item
 * names and descriptions, the skill's name and description, formatted messages, a missing key, and
 * following a change of the player's language. The language is set back to English in finally,
 * since other tests compare English texts.
 */
using MelvoLin;
using UnityEngine;
using Xunit;

namespace SheWolf.Tests
{
    [Collection("Jeu")]
    public class TextesTests
    {
        /// <summary>
        /// Shared item data of the named prefab from ObjectDB, holding the name and description
        /// tokens.
        /// </summary>
        private static ItemDrop.ItemData.SharedData Objet(string nom) =>
            ObjectDB.instance.GetItemPrefab(nom).GetComponent<ItemDrop>().m_itemData.m_shared;

        [Fact]
        public void LesNomsDesObjetsEtDeLaCompetenceSontTraduits()
        {
            Localization l = Localization.instance;
            ItemDrop.ItemData.SharedData gouttes = Objet(Louve.NomGouttes), essence = Objet(Louve.NomEssence);

            Assert.Equal(Textes.T("gouttes_nom"), l.Localize(gouttes.m_name));
            Assert.Equal(Textes.T("essence_nom"), l.Localize(essence.m_name));
            // Fails if the raw key came back in place of a translation.
            Assert.DoesNotContain("gouttes_nom", l.Localize(gouttes.m_name));
            // The descriptions must carry the numbers 30 and 45.
            Assert.Contains("30", l.Localize(gouttes.m_description));
            Assert.Contains("45", l.Localize(essence.m_description));
            Assert.Equal(Textes.T("competence_nom"), l.Localize("$skill_571301"));
            Assert.Equal(Textes.T("competence_desc"), l.Localize("$skill_571301_description"));
            // Fails if Textes returns the key itself, which would make the two asserts above pass
            // trivially.
            Assert.NotEqual("competence_nom", Textes.T("competence_nom"));
        }

        [Fact]
        public void LesMessagesPortentLeursValeurs()
        {
            Assert.Contains("Raw meat", Textes.T("mange_cru", "Raw meat"));
            Assert.DoesNotContain("{0}", Textes.T("mange_cru", "Raw meat"));
            // A missing key comes back unchanged, even when arguments are passed.
            Assert.Equal("cle_absente", Textes.T("cle_absente", 3));
        }

        [Fact]
        public void LaLangueDuJoueurEstSuivie()
        {
            Localization l = Localization.instance;
            try
            {
                l.SetupLanguage("French");
                Assert.Equal("Louve", Textes.T("button.wolf"));
                // French formatting writes 1.2 as "1,2".
                Assert.Contains("1,2", Textes.T("essence_desc", 45f, 1.2f));
                // The language change registered the mod's words again.
                Assert.Equal(Textes.T("gouttes_nom"), l.Localize(Objet(Louve.NomGouttes).m_name));
            }
            finally
            {
                l.SetupLanguage("English");
            }
            // After switching back, texts are English again.
            Assert.Equal("Shewolf", Textes.T("button.wolf"));
        }
    }
}
