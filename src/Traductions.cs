/*
 * Resolves the mod's text keys to strings in a chosen language or the one the game is showing,
 * with English as the fallback. Texte finds the language's position in Langues and takes that slot
 * of the key's text array. Format then fills the template's placeholders using the culture at the
 * same position in Cultures. When no language is given, LangueDuJeu supplies it, reading the saved
 * preference until the game's translation table has loaded and asking Localization afterwards.
 * Textes.T and Textes.Enregistrer reach all of this through Format.
 */
using System.Collections.Generic;
using System;
using System.Globalization;
using System.Reflection;
using UnityEngine;

namespace MelvoLin
{
    internal static partial class Traductions
    {
        /// <summary>
        /// Game language names in a fixed order. A name's position is the index into every text
        /// array and into Cultures, so a new language must go at the same place in all of them.
        /// Position 0, English, doubles as the fallback. Texte and Culture search this array with
        /// Array.IndexOf, an exact, case-sensitive match, so a name such as "french" is not found.
        /// </summary>
        internal static readonly string[] Langues =
        {
            "English", "French", "German", "Russian", "Spanish", "Polish", "Italian", "Turkish", "PortugueseBrazil",
            "SwedishSweden", "Hungarian", "Japanese", "Czech"
        };
        /// <summary>
        /// Culture names parallel to Langues: the i-th culture formats numbers for the i-th
        /// language. For example, index 1, French, gives fr-FR, so a value of 1.5 prints as 1,5.
        /// </summary>
        private static readonly string[] Cultures =
        {
            "en-US", "fr-FR", "de-DE", "ru-RU", "es-ES", "pl-PL", "it-IT", "tr-TR", "pt-BR",
            "sv-SE", "hu-HU", "ja-JP", "cs-CZ"
        };
        /// <summary>
        /// Each key maps to its texts in Langues order. The first group of keys carries thirteen
        /// texts, one per language, while the rest hold only the English text, and Texte returns
        /// element 0 for any language past an array's end. Placeholders such as {0} are filled by
        /// Format, and {1:0} rounds its value to a whole number. The keys used by Textes.Jetons and
        /// Textes.Enregistrer, from gouttes_nom to portee_info plus competence_nom and
        /// competence_desc, must exist here, or the key itself is registered as the visible text.
        /// </summary>
        internal static readonly Dictionary<string, string[]> Textes = new Dictionary<string, string[]>
        {
            ["button.wolf"] = new[] { "Shewolf", "Louve", "Wölfin", "Волчица", "Loba", "Wilczyca", "Lupa", "Dişi Kurt", "Loba", "Vargen", "Szuka", "雌狼", "Vlčí žena" },
            ["chiot.adult"] = new[] { "What a beautiful she-wolf you haue become, even I would have to have a second look before facing you..", "Dire que de louve encore une fois je suis devenu, même les êtres de mon espèce doivent jeter un œil deux fois avant de m'approcher..", "Was für eine wunderschöne Wölfin Du geworden bist, sogar ich hätte deine Schönheit zweimal betrachten müssen bevor ich mich Dir nähere..", "Какая же красивая ты стала волчицей, даже я бы рассмотрел тебя дважды перед тем, как заговорить с тобой..", "Qué hermosa eres ahora, incluso yo me tendría que asegurar dos veces de tu belleza protegiendome de tí..", "Jesteś tak piękna, że ​​nawet jeden z Nas musi patrzeć na Ciebie dwa razy.", "Cosa diventata una bellissima lupa, anche io devo guardare due volte di fronte a te..", "Ne kadar da güzel bir dişi kurda dönüştün, benim gibi bir kurt bile senin önünde durmayı düşünür ..", "Que bela loba você se tornou, mesmo eu com minha espécia tenho que olhar duas vezes antes de te confrontar..", "Vilken vacker varg du har blivit, även du skulle vara tvungen att titta två gånger innan du ställde upp dig inför mig..", "Nézd mit csináltál, olyan gyönyörű nőstény farkassá váltál hogy bele sem merek rúgni kopogtatnom sem mert elrémítelek..", "なんて美しい雌狼になったの、神さえもあなたを見て拝むくらいだ。", "Jaká to jsi nyní krásná vlčice, i já se na tebe musím podívat dvakrát, než se proti tobě postavím.." },
            ["chiot.puppy"] = new[] { "An adorable little pup, you better stick close to the fire!", "Un adorable petit chiot, tu devrais rester près du feu!", "Ein liebenswerter kleiner Welpe, du solltest am besten in der Nähe des Feuers bleiben!", "Какой же милый у меня волчоночек, лучше остаться бы ближе к огню!", "Qué adorable pequeño cachorro, ¡será mejor que te quedes cerca del fuego!", "Jaki słodki młody, o krok od ognia!", "Un adorabile piccolo cucciolo, faresti bene a restare vicino al fuoco!", "Sevimli bir yavrusun, ateşe yakın dur sakın?", "Filhote adorável!, melhor ficar longe do fogo!", "En förtjusande litet kopp, du behöver hålla dig nära elden!", "Egy bolyhos kicsi kölyök vagy, így maradj csak szépen a tűz közelében", "なんて愛嬌の小さな子供なの、暖炉のそばで暖をとるのよ。", "Ty jsi takové roztomilé vlče, nejspíš by jsi měl zůstat blíž ohni!" },
            ["chiot.adult.he"] = new[] { "What a beautiful she-wolf you haue become, even I would have to have a second look before facing you..", "Dire que de louve encore une fois je suis devenu, même les êtres de mon espèce doivent jeter un œil deux fois avant de m'approcher..", "Was für eine wunderschöne Wölfin Du geworden bist, sogar ich hätte deinen Anblick zweimal betrachten.", "Какая же красивая ты стала волчицей, даже я бы рассмотрел тебя дважды перед тем, как заговорить с тобой.", "Qué hermosa eres ahora, incluso yo me tendría que asegurar dos veces de tu belleza.", "Jesteś tak piękna, że ​​nawet jeden z Nas musi patrzeć na Ciebie dwa razy.", "Non era mai successo che sia dovuto tornare indietro per un secondo sguardo a una femmina.", "Ne kadar da güzel bir dişi kurda dönüştün, benim gibi bir kurt bile senin önünde durmayı düşünür.", "Que bela loba você se tornou, mesmo eu com minha espécia tenho que olhar duas vezes antes de te confrontar.", "Så vacker varg du har blivit, även du skulle vara tvungen att titta två gånger innan du konfronterade ingen annan.", "Sose tapasztaltam, hogy másodszor is vissza kellene nézzek a csajra.", "ここまで美しい雌狼になるとは誰が予想しただろうか。", "Tady ještě nikdy nebylo, že bych se musel vracet, abych se podíval na vlčici." },
            ["chiot.puppy.he"] = new[] { "An adorable little pup, you better stick close to the fire!", "Un adorable petit chiot, tu devrais rester près du feu!", "Ein liebenswerter kleiner Welpe, du solltest am besten in der Nähe des Feuers bleiben!", "Какой же милый у меня волчоночек, лучше остаться бы ближе к огню!", "Qué adorable pequeño cachorro, ¡será mejor que te quedes cerca del fuego!", "Jaki słodki młody, o krok od ognia!", "Un adorabile piccolo cucciolo, faresti bene a restare vicino al fuoco!", "Holy fuck doruyorsun sadece bir yavrusun!", "Filhote adorável!, melhor ficar longe do fogo!", "En förtjusande litet kopp, du skulle kanske hålla dig nära elden!", "Egy bolyhos kicsi kölyök vagy, amúgy ha maradnál jobban tennéd a tűz közelében!", "なんて愛嬌のある小さな子供なの、おそらく暖炉の近くに留まるべきなのよ。", "Ty jsi takové roztomilé vlče, možná by jsi měl zůstat poblíž ohně!" },
            ["chiot.wake"] = new[] { "You were blessed with victory, Goddess Fenrys gives us her leadership!", "Tu as été béni par la victoire, La déesse Fenrys nous donne sa force!", "Du wurdest mit dem Sieg gesegnet, Göttin Fenrys gab uns ihre Führung!", "Ты был благословлен победой, Богиня Фенрис дарует нам свое лидерство!", "Has sido bendecido con la victoria, ¡La Diosa Fenrys nos da su fuerza!", "Zostałeś pobłogosławiony zwycięstwem, Bogini Fenrys daje nam swoją siłę!", "Sei stato benedetto dalla vittoria, la dea Fenrys ci dà la sua forza!", "Bunun için iyiydi, şimdi bu bizim zaferimiz, bizzat tanrıça Fenir sayesinde!", "Você foi abençoado com a vitoria, a Deusa Fenrys nos fortalece!", "Du välsignades med segern, gudinnan Fenrys ger oss förenad styrka!", "Dicsőséget érdemeltél, Fenrisz isten védelmezni fog titeket mindig!", "勝利に恵まれ、フェンリス女神は我々にその力を与える。", "Byl jsi požehnán vítězstvím, Bohyně Fenrys nám dává svou sílu!" },
            ["intro.feeding"] = new[] { "Meat fresh from the forge! Feast like a King! You deserve it!", "En voila de la belle Viande fraiche! Régale toi donc, tu le mérites!", "Essen direkt von Feuer! Feasting wie ein König, du verdienst das!", "Мясо выпеченое, даже в кузнице, никуда не торопись!", "¡Carne fresca de la fragua! ¡Atréver gracias porque lo mereces!", "Mięso wędzone w kuźni!, Wystrojtaj się, zasłużyłeś, obżeraj się!", "Spolverati sopra il cibo della carne dalla fucina, mangia, meriti!", "Dövmen hayranlık dolu ol, çünkü hak ettin!", "Mastigue a caça, você merece!", "Smaskande mat rakt från smedjan, du förtjänar den!", "Kovácsolt hús!, Utána asalható lazán!", "鍛冶屋からの新鮮な肉、あなたはそれに値します！", "Maso čerstvé z kovárny! Jezte, zasloužíte si to, užívejte si to!" },
            ["chiot.red"] = new[] { "Yes Yes, go on, you'll feel better soon!", "Oui Oui, Vas y, tu vas te sentir mieux!", "Ja Ja, Lass uns los gehen, der Sieg wird meinem Verstand helfen!", "Да-да, давай, ты вскоре почувствуешь себя лучше!", "¡Sí, sí, adelante, pronto te sentirás mejor!", "Tak tak, dalej, poczujesz się lepiej!", "Si si, andiamo e ti sentirai meglio!", "Evet Evet, hadi devam et, yakında kendini daha iyi hissedeceksin!", "Sim Sim, continue, você vai se sentir melhor!", "Ja Ja, du kommer att må bättre någon gång igen!", "Igen igen, hasd meg be, jobban fogod magad érezni!", "はいはいさあ、進むわよ、あなたはすぐに気分が良くなるよ！", "Ano Ano, jděte dál, brzy se budete cítit lépe!" },
            ["chiot.discover"] = new[] { "Starting your Adventure as a Wolf! what will happen next?!", "Débuter ton périple comme loup! que t'attend-il riegens?!", "Start deines Abenteuer als Wolf, was kommt da als nächstes auf dich zu?!", "Начиная свое приключение волком! что же будет дальше, без меня?!", "¡Comenzando una aventura como lobo!, ¿Qué pasará después?!", "Rozpoczyna Twoją przygodę jako wilk, co będzie dalej?!", "Iniziando la tua avventura come lupo!, cosa accadrà de qui in avanti?!", "Bir kurt olarak macerana başlıyorsun! ileride neler geliyor şimdiden?!", "Começando a aventura como lobo! imagina o que vai acontecer?!", "Börjar ditt äventyr som varg!, nu börjar det!!", "Elkezdtél kalandozni előre!, mostis történik melletted a sztori!", "狼としての冒険の始まり！次に何が起こるのか？", "Zahajujete své dobrodružství as vlkem! co se stane dál?!" },
            ["NA_Wolf.eatAapl"] = new[] { "You feel Rested...", "Tu ressens le repos...", "Du fühlst dich ausgeruht...", "Ты чувствуешь отдых, так хорошо...", "Te sientes descansado...", "Czujesz się odpoczęty...", "Ti senti riposato...", "Siz dinlendiğinizi hissediyorsun...", "Você sente-se descansado...", "Du känner dig utvilad...", "Kipihentnek érzed magad...", "あなたは休んだと感じている…", "Za cítíte odpočaté..." },
            ["gouttes_nom"] = new[] { "Wolf pheromone drops" },
            ["gouttes_desc"] = new[] { "Dropped now and then by slain wolves. {0} drops make a wolf pheromone essence in the mead cauldron. From Wolf level {1}, each drop buys one minute as a she-wolf." },
            ["essence_nom"] = new[] { "Wolf pheromone essence" },
            ["essence_desc"] = new[] { "Drink it to become a she-wolf for {0} minutes: faster, quieter, immune to frost, and dealing ×{1} damage. Neither death nor logging out ends it." },
            ["effet_nom"] = new[] { "She-wolf" },
            ["effet_info"] = new[] { "Faster and stronger, quieter, immune to frost. No hands: no weapons, tools or crafting." },
            ["effet_debut"] = new[] { "You become a she-wolf!" },
            ["effet_fin"] = new[] { "You are human again." },
            ["crocs_nom"] = new[] { "Fangs" },
            ["portee_nom"] = new[] { "Expecting pups" },
            ["portee_info"] = new[] { "Pups are on the way. The time runs only while you are a she-wolf." },
            ["competence_nom"] = new[] { "Wolf" },
            ["competence_desc"] = new[] { "Grows as you live as a she-wolf: time, distance, bites, kills, howls, mating and births." },
            ["sans_mains_equiper"] = new[] { "A she-wolf has no hands to hold that." },
            ["garde_equipement"] = new[] { "Your gear stays on while you are a she-wolf." },
            ["sans_mains_utiliser"] = new[] { "Without hands you can't use that." },
            ["impossible"] = new[] { "A she-wolf can't do that." },
            ["sans_artisanat"] = new[] { "A she-wolf can't craft." },
            ["mange_cru"] = new[] { "Eaten raw: {0}" },
            ["encore_louve"] = new[] { "Still a she-wolf for {0} min." },
            ["meta_louve"] = new[] { "You become a she-wolf. Wolf time left: {0}." },
            ["meta_humaine"] = new[] { "You are human again. Wolf time kept: {0}." },
            ["meta_fin_gouttes"] = new[] { "No pheromone drops left: you are human again." },
            ["meta_minutes"] = new[] { "{0} min" },
            ["meta_secondes"] = new[] { "{0} s" },
            ["meta_niveau"] = new[] { "You learn to change form at Wolf level {0}." },
            ["meta_aucune_goutte"] = new[] { "You need a wolf pheromone drop to change form." },
            ["meta_dernieres"] = new[] { "Pheromone drops left: {0}" },
            ["pouvoir_inactif"] = new[] { "This power is not in the game yet." },
            ["pouvoir_pas_pret"] = new[] { "Not ready yet: {0} s." },
            ["quelquun"] = new[] { "Someone" },
            ["laisse_retiree_par"] = new[] { "{0} took your leash off." },
            ["laisse_passee_par"] = new[] { "{0} put you on a leash." },
            ["laisse_entraine"] = new[] { "Your leash pulls you along." },
            ["ton_maitre"] = new[] { "your master" },
            ["laisse_mene"] = new[] { "On the leash, you follow {0}." },
            ["louve_sans_laisse"] = new[] { "A she-wolf can't hold a leash." },
            ["tu_retires_laisse"] = new[] { "You take the leash off {0}." },
            ["tu_passes_laisse"] = new[] { "You put {0} on a leash." },
            ["survol_nom"] = new[] { "{0}, she-wolf" },
            ["survol_passer"] = new[] { "[$KEY_Use] Put on the leash" },
            ["survol_retirer"] = new[] { "[$KEY_Use] Take off the leash" },
            ["survol_tenue"] = new[] { "On {0}'s leash" },
            ["portee_affame"] = new[] { "{0} is hungry: feed it to have pups." },
            ["portee_trop"] = new[] { "Too many wolves around: at most {0} within {1:0} m." },
            ["portee_coeur"] = new[] { "{0} is fond of you: {1}/{2} hearts." },
            ["portee_attente"] = new[] { "You are expecting pups with {0}!" },
            ["portee_nes"] = new[] { "{0} pups are born!" },
            ["portee_ne"] = new[] { "A pup is born!" },
            ["hud_titre"] = new[] { "She-wolf" },
            ["hud_commandes"] = new[] { "{0} Pounce   {1}+{2} Dodge   {3} Howl" },
            ["hud_temps"] = new[] { "{0} left" },
            ["hud_laisse"] = new[] { "Leashed by {0}" },
            ["hud_portee"] = new[] { "Pups in {0}" },
            ["hud_amour"] = new[] { "In love" },
            ["arbre_sur"] = new[] { "Talent tree" },
            ["arbre_rappel"] = new[] { "{0} or Esc: close   Up/Down: choose   Enter: change form" },
            ["arbre_gouttes"] = new[] { "{0} drops · {1} min as a she-wolf" },
            ["arbre_gouttes_seules"] = new[] { "{0} drops · the form comes at level {1}" },
            ["arbre_max"] = new[] { "Highest level reached" },
            ["arbre_vers"] = new[] { "{1}% to level {0}" },
            ["arbre_pas_en_jeu"] = new[] { "Not in the game yet" },
            ["arbre_debloquee"] = new[] { "Unlocked" },
            ["arbre_dans"] = new[] { "Unlocks at level {0}" },
            ["arbre_forme"] = new[] { "Form · switch at will" },
            ["arbre_pouvoir"] = new[] { "Power · {0} min cooldown" },
            ["arbre_permanent"] = new[] { "Permanent trait" },
            ["arbre_niveau"] = new[] { "Level {0}" },
            ["arbre_meta_touche"] = new[] { "Press to change form" },
            ["arbre_pret_dans"] = new[] { "Ready in {0} s" },
            ["arbre_lance"] = new[] { "Ready: press to cast" },
            ["arbre_legende_permanent"] = new[] { "Permanent trait" },
            ["arbre_legende_pouvoir"] = new[] { "Power" },
            ["arbre_legende_forme"] = new[] { "Form" },
            ["cap_5_nom"] = new[] { "Tracker" },
            ["cap_5_effet"] = new[] { "Wounded creatures within 30 m are marked by fireflies while they stay hurt." },
            ["cap_10_nom"] = new[] { "Tireless" },
            ["cap_10_effet"] = new[] { "Running costs 65% less stamina instead of 50%, and embers trail her steps." },
            ["cap_15_nom"] = new[] { "Hati" },
            ["cap_15_effet"] = new[] { "A howl: creatures within 12 m are thrown back and staggered, and all but bosses flee for 6 s." },
            ["cap_20_nom"] = new[] { "Burning strikes" },
            ["cap_20_effet"] = new[] { "Her hits of more than 5 damage add fire: 15% of the hit, at least 3." },
            ["cap_25_nom"] = new[] { "Shapeshift" },
            ["cap_25_effet"] = new[] { "Switch between she-wolf and human at will with its key. Each minute as a she-wolf costs one pheromone drop; human form pauses the time." },
            ["cap_30_nom"] = new[] { "Great leap" },
            ["cap_30_effet"] = new[] { "Her pounce reaches 1.5 times farther, and enemies close to where she lands stagger (not bosses, each once per 20 s)." },
            ["cap_35_nom"] = new[] { "Geri and Freki" },
            ["cap_35_effet"] = new[] { "Two spirit wolves follow her for 30 s. They resist blows, and their health grows from 4 to 8 times a wolf's with her level." },
            ["cap_40_nom"] = new[] { "Ambush" },
            ["cap_40_effet"] = new[] { "Sneaking costs no stamina. Crouched, she is far quieter and harder to spot; after 1.2 s her next strong hit deals double damage." },
            ["cap_45_nom"] = new[] { "Moonlight" },
            ["cap_45_effet"] = new[] { "At night she heals 1.5 times faster; standing still, she is bathed in moonlight." },
            ["cap_50_nom"] = new[] { "Bifröst" },
            ["cap_50_effet"] = new[] { "A rush straight ahead: every enemy in her path is bitten once, thrown back and staggered." },
            ["cap_55_nom"] = new[] { "Sealed talent" },
            ["cap_55_effet"] = new[] { "A talent of the Máni branch." },
            ["cap_60_nom"] = new[] { "Gleipnir" },
            ["cap_60_effet"] = new[] { "A power of the Seiðr branch." },
            ["cap_65_nom"] = new[] { "Pack leader" },
            ["cap_65_effet"] = new[] { "Her tamed wolves within 20 m deal 20% more damage, 50% more during Ragnarök." },
            ["cap_70_nom"] = new[] { "Sealed talent" },
            ["cap_70_effet"] = new[] { "A talent of the Seiðr branch." },
            ["cap_75_nom"] = new[] { "Freki's feast" },
            ["cap_75_effet"] = new[] { "Each creature she kills heals her by 8% of her maximum health." },
            ["cap_80_nom"] = new[] { "Ragnarök" },
            ["cap_80_effet"] = new[] { "A howl: for 20 s her hits deal 25% more damage." },
            ["cap_85_nom"] = new[] { "Bark hide" },
            ["cap_85_effet"] = new[] { "Blunt, slash and pierce damage she takes is cut by 15%." },
            ["cap_90_nom"] = new[] { "Sealed talent" },
            ["cap_90_effet"] = new[] { "A talent of the Fenrir branch." },
            ["cap_95_nom"] = new[] { "Sealed talent" },
            ["cap_95_effet"] = new[] { "A talent of the Seiðr branch." },
            ["cap_100_nom"] = new[] { "Fenrir" },
            ["cap_100_effet"] = new[] { "A howl throws back and staggers creatures within 8 m (all but bosses flee for 5 s); for 20 s she grows and her hits deal 50% more damage." },
        };
        /// <summary>
        /// The game's non-public translation table, read only to learn whether Localization has
        /// loaded its texts. If the field is not found this is null, and the load check is skipped.
        /// </summary>
        private static readonly FieldInfo TraductionDuJeu = typeof(Localization)
            .GetField("m_translations", BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// Set once the table has been seen non-null. From then on the game is asked directly and
        /// the reflection check is not repeated.
        /// </summary>
        private static bool jeuPret;
        /// <summary>
        /// Name of the language the game is showing, in the form listed in Langues.
        /// </summary>
        internal static string LangueDuJeu
        {
            get
            {
                // Any exception while reading, whether from reflection or from the Localization
                // instance, yields English, so callers get a name rather than an exception.
                try
                {
                    if (!jeuPret)
                    {
                        // While the table is still null, the name saved in PlayerPrefs under
                        // "language" is returned, or English when none is saved. jeuPret stays
                        // false, so the next read checks again.
                        if (TraductionDuJeu != null
                            && TraductionDuJeu.GetValue(Localization.instance) == null)
                            return PlayerPrefs.GetString("language", "English");
                        // Reached once the table exists or the field was not found; latching here
                        // skips the reflection read on later calls.
                        jeuPret = true;
                    }
                    // Once loaded, the game's own selection is used, so a language switched
                    // in-game is picked up on the next read.
                    return Localization.instance.GetSelectedLanguage();
                }
                catch (Exception) { return "English"; }
            }
        }
        /// <summary>
        /// Returns a key's text for the given language, or for the game's current one when langue
        /// is null.
        /// </summary>
        internal static string Texte(string cle, string langue = null)
        {
            string[] traductions;
            // An unknown key is returned as-is, so the missing entry shows up as its key instead
            // of failing.
            if (!Textes.TryGetValue(cle, out traductions)) return cle;
            // Index of the language in Langues, or -1 for a name not listed.
            int indice = Array.IndexOf(Langues, langue != null ? langue : LangueDuJeu);
            // An indice of 0 or below covers both English (0) and unlisted languages (-1). An
            // indice past the array's end covers English-only entries, and an empty slot also
            // falls back. For example, German is 2, so "button.wolf" gives its third element, but
            // "gouttes_nom", which has one element, gives the English text.
            if (indice <= 0 || indice >= traductions.Length
                || string.IsNullOrEmpty(traductions[indice])) return traductions[0];
            // The slot matches the language; for example, Russian at index 3 returns the fourth
            // element of a thirteen-text key.
            return traductions[indice];
        }
        /// <summary>
        /// Texte's result, formatted with the values in the language's culture when there are any.
        /// </summary>
        internal static string Format(
            string cle, string langue, object[] valeurs)
        {
            // Langue is passed along unchanged, so null means the game's language both here and in
            // Culture, and each call may read LangueDuJeu on its own.
            string modèle = Texte(cle, langue);
            // With no values the template is returned untouched, braces included, because
            // string.Format throws on a template naming {0} when no argument is given. For
            // example, essence_desc with 45 and 1.5 under French gives the English sentence with
            // "45 minutes" and "×1,5".
            return valeurs == null || valeurs.Length == 0 ? modèle
                : string.Format(Culture(langue), modèle, valeurs);
        }
        /// <summary>
        /// Culture used to format a language's numbers, the game's current language when langue is
        /// null.
        /// </summary>
        internal static CultureInfo Culture(string langue = null)
        {
            // A language missing from Langues gives -1 here and is formatted as en-US.
            int indice = Array.IndexOf(Langues,
                langue != null ? langue : LangueDuJeu);
            try
            {
                // GetCultureInfo returns a cached read-only culture. If it throws for a name the
                // runtime lacks, the invariant culture is returned so string.Format still has a
                // provider.
                return CultureInfo.GetCultureInfo(
                    indice >= 0 ? Cultures[indice] : "en-US");
            }
            catch { return CultureInfo.InvariantCulture; }
        }
    }
}
