/*
 * Tests for the she-wolf's litters and wolf companions: hearts gained beside a fed tamed wolf,
 * gestation across death, birth of cubs, the Geri and Freki spirits, and the truce wild wolves
 * keep. Most tests run inside SansHasard, which lowers the pregnancy chance on the rules object
 * Portee.Modele returns. Its finally block clears the love count, turns the player human and
 * resets the skill tree. Hearts, gestation and litter level are kept in the player's m_customData
 * under Portee's keys, and spirits are marked on their ZDO with EspritsLouve's keys. Every test
 * restores the config values it changes.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using MelvoLin;
using UnityEngine;
using Xunit;

namespace SheWolf.Tests
{
    [Collection("Jeu")]
    public class PorteeTests
    {
        private static List<string> Messages => MessageHud.instance.m_messages;
        /// <summary>
        /// Counts exact matches only, so repeats of the same hint can be told apart.
        /// </summary>
        private static int Compte(string texte) => Messages.Count(m => m == texte);
        private static ZDO Fiche(Component c) => c.GetComponent<ZNetView>().GetZDO();
        /// <summary>
        /// Cubs are found by prefab name, whoever spawned them.
        /// </summary>
        private static List<Character> Petits() => Character.GetAllCharacters().Where(c => Utils.GetPrefabName(c.gameObject) == "Wolf_cub").ToList();
        /// <summary>
        /// Spirits are any characters carrying an EspritLouve component.
        /// </summary>
        private static List<Character> Esprits() => Character.GetAllCharacters().Where(c => c.GetComponent<EspritLouve>() != null).ToList();

        /// <summary>A Wolf placed in the world, tamed and fed as asked.</summary>
        private static Character Loup(Vector3 ou, bool apprivoise = true, bool nourri = true)
        {
            Character loup = Object.Instantiate(ZNetScene.instance.GetPrefab("Wolf"), ou, Quaternion.identity).GetComponent<Character>();
            if (apprivoise) loup.SetTamed(true);
            // Calling OnConsumedItem with no item feeds the wolf as if it had eaten.
            if (nourri) loup.GetComponent<Tameable>().OnConsumedItem(null);
            return loup;
        }

        /// <summary>
        /// A point the given distance behind the player, along her facing.
        /// </summary>
        private static Vector3 Derriere(Player p, float metres) => p.transform.position - p.transform.forward * metres;

        /// <summary>Runs a test with every try of the Wolf's rules a success (the rules are put back after).</summary>
        private static void SansHasard(System.Action test)
        {
            // The object from Portee.Modele is changed in place, so Portee sees the new chance
            // until finally puts it back.
            Procreation regles = Portee.Modele();
            float chance = regles.m_pregnancyChance;
            regles.m_pregnancyChance = 0f;
            try { test(); }
            finally
            {
                regles.m_pregnancyChance = chance;
                Player.m_localPlayer.m_customData.Remove(Portee.CleAmour);
                TransformationTests.Finir(Player.m_localPlayer);
                CompetenceArbreTests.Nettoyer();
            }
        }

        [Fact]
        public void LaLouveGagneDesCoeursPresDUnLoupNourri()
        {
            SansHasard(() =>
            {
                Player p = Player.m_localPlayer;
                // The wolf is tamed but left hungry.
                Character loup = Loup(Derriere(p, 2f), nourri: false);
                string affame = Textes.T("portee_affame", loup.GetHoverName());
                int avant = Compte(affame);
                // As a human she gets no hint, however long she waits beside the hungry wolf.
                Moteur.Avancer(11f);
                Assert.Equal(avant, Compte(affame));

                // With Portee turned off, 20 s as the she-wolf bring no hint either; Active is
                // turned back on before the next assert.
                Portee.Active.Value = false;
                try
                {
                    TransformationTests.Boire();
                    Moteur.Avancer(20f);
                }
                finally { Portee.Active.Value = true; }
                Assert.Equal(avant, Compte(affame));

                // A hungry wolf gets a hint, at most once in 30 s.
                Moteur.Avancer(21f);
                Assert.Equal(avant + 1, Compte(affame));
                // A hungry wolf gives a hint but no heart.
                Assert.False(p.m_customData.ContainsKey(Portee.CleAmour));

                // A fed spirit is no partner: the hungry wolf is still the only one.
                Character esprit = Loup(Derriere(p, 2f) + Vector3.left);
                // The spirit mark and an end time of long.MaxValue make this fed wolf a spirit
                // that never runs out.
                Fiche(esprit).Set(EspritsLouve.CleNiveau, 10);
                Fiche(esprit).Set(EspritsLouve.CleFin, long.MaxValue);
                Moteur.Avancer(10f);
                Assert.False(p.m_customData.ContainsKey(Portee.CleAmour));
                Object.Destroy(esprit.gameObject);

                loup.GetComponent<Tameable>().OnConsumedItem(null);
                // Three untamed, unfed wolves behind her make the spot too crowded.
                Character[] foule = Enumerable.Range(1, 3).Select(i => Loup(Derriere(p, 3f) + Vector3.right * i, false, false)).ToArray();
                Moteur.Avancer(30f);
                Procreation regles = Portee.Modele();
                // The crowding message carries the maximum creature count and the range from the
                // same rules object.
                Assert.Contains(Textes.T("portee_trop", regles.m_maxCreatures, regles.m_totalCheckRange), Messages);
                Assert.False(p.m_customData.ContainsKey(Portee.CleAmour));

                foreach (Character c in foule) Object.Destroy(c.gameObject);
                Moteur.Avancer(10f);
                // Once the crowd is gone, a heart comes within 10 s; the count is stored as a
                // string, and the message shows 1 of 4.
                Assert.Equal("1", p.m_customData[Portee.CleAmour]);
                Assert.Equal(Textes.T("portee_coeur", loup.GetHoverName(), 1, 4), Messages.Last());
                Moteur.Avancer(10f);
                // Another 10 s give the second heart.
                Assert.Equal("2", p.m_customData[Portee.CleAmour]);
            });
        }

        [Fact]
        public void LaGestationNeCompteQueChezLaLouveVivante()
        {
            SansHasard(() =>
            {
                Player p = TransformationTests.Boire();
                TransformationTests.Niveau(p, 50f);
                float points = TransformationTests.Competence(p).m_accumulator;
                Character loup = Loup(Derriere(p, 2f));
                // Three hearts are written, so the next one, about 10 s later, starts gestation.
                Portee.Ecrire(p, Portee.CleAmour, 3);
                Moteur.Avancer(10.5f);
                Assert.Contains(Textes.T("portee_attente", loup.GetHoverName()), Messages);
                // Mating is worth 60 points of the Wolf skill (times 0.375), beside the time's.
                Assert.InRange(TransformationTests.Competence(p).m_accumulator - points, 22.5f, 23.3f);
                // Starting gestation removes the hearts.
                Assert.False(p.m_customData.ContainsKey(Portee.CleAmour));
                StatusEffect effet = p.GetSEMan().GetStatusEffect(Portee.Effet.NameHash());
                // The effect shows about three minutes left; Restant stays within a second of it.
                Assert.InRange(effet.GetRemaningTime(), 170f, 180f);
                Assert.InRange(Portee.Restant(p), effet.GetRemaningTime() - 0.1f, effet.GetRemaningTime() + 1.1f);

                // Dead, then back as a human for a moment: the time waits.
                Vector3 ici = p.transform.position;
                p.Damage(new HitData { m_damage = { m_blunt = 1000f } });
                Moteur.Frame();
                float reste = Portee.Restant(p);
                // A new player spawned at the same spot stands for her return after death.
                Player q = Game.instance.SpawnPlayer(ici);
                Moteur.Avancer(1.5f);
                Assert.False(Louve.EstLouve(q));
                // While she is human again, the remaining time does not move.
                Assert.Equal(reste, Portee.Restant(q));

                Moteur.Avancer(4f);
                // Within the next 4 s she is the she-wolf again, and the time runs once more, with
                // the effect's display following Restant.
                Assert.True(Louve.EstLouve(q));
                Assert.InRange(Portee.Restant(q), reste - 4f, reste - 0.5f);
                Assert.InRange(q.GetSEMan().GetStatusEffect(Portee.Effet.NameHash()).GetRemaningTime(), Portee.Restant(q) - 1.1f, Portee.Restant(q) + 0.1f);
            });
        }

        [Fact]
        public void LesPetitsNaissentDerriereLaLouve()
        {
            SansHasard(() =>
            {
                Player p = TransformationTests.Boire();
                TransformationTests.Niveau(p, 50f);
                float points = TransformationTests.Competence(p).m_accumulator;
                Character loup = Loup(Derriere(p, 2f));
                // The litter level follows the father: a level-2 wolf gives level-2 cubs.
                loup.SetLevel(2);
                // 0.1 minutes is 6 s, so hearts at about 10.5 s plus 6 s of gestation fit inside
                // the 17 s waited.
                Portee.GestationMinutes.Value = 0.1f;
                try
                {
                    Portee.Ecrire(p, Portee.CleAmour, 3);
                    Moteur.Avancer(17f);

                    List<Character> petits = Petits();
                    Assert.InRange(petits.Count, 1, 2);
                    // Mating and birth: 60 and 100 points (times 0.375), beside the time's.
                    Assert.InRange(TransformationTests.Competence(p).m_accumulator - points, 60f, 61f);
                    // One cub gets the singular message, two get the plural one with their count.
                    Assert.Contains(petits.Count > 1 ? Textes.T("portee_nes", 2) : Textes.T("portee_ne"), Messages);
                    foreach (Character petit in petits)
                    {
                        Vector3 d = petit.transform.position - p.transform.position;
                        d.y = 0f;
                        Assert.True(petit.IsTamed());
                        Assert.Equal(2, petit.GetLevel());
                        // Each cub lands 1.25 to 1.35 m away on the ground plane, behind her: its
                        // offset points against her facing.
                        Assert.InRange(d.magnitude, 1.25f, 1.35f);
                        Assert.True(Vector3.Dot(d, p.transform.forward) < 0f);
                    }
                    // Birth clears the gestation and level keys and the gestation effect.
                    Assert.False(p.m_customData.ContainsKey(Portee.CleGestation));
                    Assert.False(p.m_customData.ContainsKey(Portee.CleNiveau));
                    Assert.False(p.GetSEMan().HaveStatusEffect(Portee.Effet.NameHash()));

                    // A form that ends early gives birth at once.
                    foreach (Character petit in petits) Object.Destroy(petit.gameObject);
                    Portee.GestationMinutes.Value = 3f;
                    Portee.Ecrire(p, Portee.CleAmour, 3);
                    Moteur.Avancer(10.5f);
                    Assert.True(Portee.Restant(p) > 0f);
                    Assert.Empty(Petits());
                    // With three minutes of gestation still left, ending the she-wolf form gives
                    // birth in the same call.
                    p.GetSEMan().RemoveStatusEffect(Louve.Effet.NameHash());
                    Assert.NotEmpty(Petits());
                    Assert.False(p.m_customData.ContainsKey(Portee.CleGestation));
                }
                finally
                {
                    Portee.GestationMinutes.Value = 3f;
                }
            });
        }

        [Fact]
        public void GeriEtFrekiSuiventLaLouveTrenteSecondes()
        {
            Player p = TransformationTests.Boire();
            TransformationTests.Niveau(p, 35f);
            ConfigEntry<float> recharge = CompetenceArbreTests.Recharge;
            // A zero recharge lets the summon fire at once; it is set back to 1 in finally.
            recharge.Value = 0f;
            try
            {
                // Key 2 summons the two spirits, checked 0.6 s later.
                TransformationTests.Touche(KeyCode.Alpha2);
                Moteur.Avancer(0.6f);
                List<Character> esprits = Esprits();
                Assert.Equal(2, esprits.Count);
                foreach (Character e in esprits)
                {
                    Vector3 d = e.transform.position - p.transform.position;
                    d.y = 0f;
                    // Each spirit stands 1.8 to 2.1 m from her on the ground plane, is tamed and
                    // follows her.
                    Assert.InRange(d.magnitude, 1.8f, 2.1f);
                    Assert.True(e.IsTamed());
                    Assert.Same(p.gameObject, e.GetComponent<MonsterAI>().GetFollowTarget());
                    // A spirit has four times the Wolf prefab's health, and her skill level (35)
                    // is written on its record.
                    Assert.Equal(4f * ZNetScene.instance.GetPrefab("Wolf").GetComponent<Character>().m_health, e.GetMaxHealth());
                    Assert.Equal(35, Fiche(e).GetInt(EspritsLouve.CleNiveau));
                }

                // Fed and beside a fed tamed wolf, a spirit still makes no love.
                Character esprit = esprits[0];
                esprit.GetComponent<Tameable>().OnConsumedItem(null);
                Character loup = Loup(esprit.transform.position + Vector3.forward);
                Moteur.Avancer(11f);
                // The spirit's love points stay at zero while the real fed wolf next to it gains
                // some.
                Assert.Equal(0, Fiche(esprit).GetInt(ZDOVars.s_lovePoints));
                Assert.True(Fiche(loup).GetInt(ZDOVars.s_lovePoints) > 0);

                // A spirit loaded again (its record read before it starts) takes its looks and its mistress back, and drops nothing.
                Character charge = Loup(p.transform.position + Vector3.right * 20f, false, false);
                // A plain wild wolf far away gets the spirit's level, end time and mistress copied
                // onto its record.
                Fiche(charge).Set(EspritsLouve.CleNiveau, Fiche(esprit).GetInt(EspritsLouve.CleNiveau));
                Fiche(charge).Set(EspritsLouve.CleFin, Fiche(esprit).GetLong(EspritsLouve.CleFin));
                Fiche(charge).Set(EspritsLouve.CleMaitresse, Fiche(esprit).GetLong(EspritsLouve.CleMaitresse));
                Moteur.Avancer(1f);
                // One second later it has become a spirit following her.
                Assert.NotNull(charge.GetComponent<EspritLouve>());
                Assert.Same(p.gameObject, charge.GetComponent<MonsterAI>().GetFollowTarget());
                // Every drop chance is forced to 1, so any Gouttes the corpse could drop would
                // surely appear.
                foreach (CharacterDrop.Drop d in charge.GetComponent<CharacterDrop>().m_drops) d.m_chance = 1f;
                charge.Damage(new HitData { m_damage = { m_blunt = 10000f } });
                Assert.True(charge.IsDead());
                Assert.Empty(Object.FindObjectsOfType<ItemDrop>().Where(i => i.m_itemData.m_shared.m_name == Louve.Gouttes.GetComponent<ItemDrop>().m_itemData.m_shared.m_name));

                // About 29.6 s after the summon the two first spirits are still there; 2 s later
                // both are gone, while the real wolf remains.
                Moteur.Avancer(17f);
                Assert.Equal(2, Esprits().Count);
                Moteur.Avancer(2f);
                Assert.Empty(Esprits());
                Assert.True(loup);
            }
            finally
            {
                recharge.Value = 1f;
                TransformationTests.Finir(p);
                CompetenceArbreTests.Nettoyer();
            }
        }

        [Fact]
        public void LesLoupsSauvagesEpargnentLaLouveJusquALaMorsure()
        {
            Player p = Player.m_localPlayer;
            // Test wolves stand 30 m to her right: the bitten one, one 15 m ahead of it, one 17 m
            // behind it and a tamed one 1 m aside.
            Vector3 o = p.transform.position + Vector3.right * 30f;
            Character mordu = Loup(o, false, false);
            Character voisin = Loup(o + Vector3.forward * 15f, false, false);
            Character loin = Loup(o - Vector3.forward * 17f, false, false);
            Character apprivoise = Loup(o + Vector3.right, true, false);
            try
            {
                Assert.True(BaseAI.IsEnemy(mordu, p));
                TransformationTests.Boire();
                // Once she is the she-wolf, wild wolves stop counting her as an enemy.
                Assert.False(BaseAI.IsEnemy(mordu, p));
                Assert.False(BaseAI.IsEnemy(voisin, p));

                HitData morsure = new HitData { m_damage = { m_slash = 1f } };
                // The bite must be credited to her for the truce to end.
                morsure.SetAttacker(p);
                mordu.Damage(morsure);
                // The bitten wolf and the one 15 m from it turn hostile; the one 17 m away and the
                // tamed one do not, and the tamed one gets no provocation stamp.
                Assert.True(BaseAI.IsEnemy(mordu, p));
                Assert.True(BaseAI.IsEnemy(voisin, p));
                Assert.False(BaseAI.IsEnemy(loin, p));
                Assert.False(BaseAI.IsEnemy(apprivoise, p));
                Assert.Equal(0L, Fiche(apprivoise).GetLong(LoupsSauvages.CleProvoque));

                // At 119 s the anger holds; by 120.5 s both wolves are peaceful again.
                Moteur.Avancer(119f);
                Assert.True(BaseAI.IsEnemy(voisin, p));
                Moteur.Avancer(1.5f);
                Assert.False(BaseAI.IsEnemy(mordu, p));
                Assert.False(BaseAI.IsEnemy(voisin, p));
            }
            finally
            {
                TransformationTests.Finir(p);
                CompetenceArbreTests.Nettoyer();
            }
        }
    }
}
