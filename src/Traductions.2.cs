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
        /// Order is binding: each array in Textes and the Cultures array are indexed by a
        /// language's position here, so English must stay first as the fallback and new languages
        /// must be appended everywhere in the same slot.
        /// </summary>
        internal static readonly string[] Langues =
        {
            "English", "French", "German", "Russian", "Spanish", "Polish", "Italian", "Turkish", "PortugueseBrazil",
            "SwedishSweden", "Hungarian", "Japanese", "Czech"
        };
        /// <summary>
        /// Parallel to Langues, so the same index gives the culture: "German" at index 2 gives
        /// "de-DE".
        /// </summary>
        private static readonly string[] Cultures =
        {
            "en-US", "fr-FR", "de-DE", "ru-RU", "es-ES", "pl-PL", "it-IT", "tr-TR", "pt-BR",
            "sv-SE", "hu-HU", "ja-JP", "cs-CZ"
        };
        /// <summary>
        /// Every array must hold one entry per language in Langues order; a shorter array falls
        /// back to English for the missing languages instead of failing.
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
        };
        /// <summary>
        /// Reflection lookup done once; the property below tolerates a null result by skipping
        /// straight to the game's own selected language.
        /// </summary>
        private static readonly FieldInfo TraductionDuJeu = typeof(Localization)
            .GetField("m_translations", BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// Once set it is never cleared, so the check on the game's translation table runs only
        /// until it first passes.
        /// </summary>
        private static bool jeuPret;
        internal static string LangueDuJeu
        {
            get
            {
                try
                {
                    // Before the game's localization is populated, the stored player preference is
                    // read instead; it defaults to English when no preference is saved.
                    if (!jeuPret)
                    {
                        if (TraductionDuJeu != null
                            && TraductionDuJeu.GetValue(null) == null)
                            return PlayerPrefs.GetString("language", "English");
                        // Reached when the field is missing or already holds a value, after which
                        // the game's selected language is used on every call.
                        jeuPret = true;
                    }
                    return Localization.instance.GetSelectedLanguage();
                }
                catch (Exception) { return "English"; }
            }
        }
        /// <summary>
        /// Returns the key itself when no entry exists, so a missing text shows up in game as its
        /// raw key rather than as empty text.
        /// </summary>
        internal static string Texte(string cle, string langue = null)
        {
            string[] traductions;
            if (!Textes.TryGetValue(cle, out traductions)) return cle;
            // A null language means the game's current one; a name not in Langues gives -1.
            int indice = Array.IndexOf(Langues, langue != null ? langue : LangueDuJeu);
            // Index 0 and -1 both take the English text, as do a too-short array and an empty
            // slot; for example "Danish" gives -1 and so "Shewolf" for "button.wolf", while
            // "French" gives 1 and so "Louve".
            if (indice <= 0 || indice >= traductions.Length
                || string.IsNullOrEmpty(traductions[indice])) return traductions[0];
            return traductions[indice];
        }
        /// <summary>
        /// With no values the text is returned untouched, so literal braces in a text cannot make
        /// formatting fail; with values, the text must be a valid composite format for their count.
        /// </summary>
        internal static string Format(
            string cle, string langue, object[] valeurs)
        {
            // The same language drives both the text chosen and the culture used for numbers and
            // dates, though an English fallback text may still be formatted in the requested
            // culture.
            string modèle = Texte(cle, langue);
            return valeurs == null || valeurs.Length == 0 ? modèle
                : string.Format(Culture(langue), modèle, valeurs);
        }
        internal static CultureInfo Culture(string langue = null)
        {
            // Unknown names give -1 and so en-US, matching the English text that Texte falls back
            // to.
            int indice = Array.IndexOf(Langues,
                langue != null ? langue : LangueDuJeu);
            try
            {
                // The culture name is taken from the slot matching the language; if the platform
                // cannot supply that culture, the invariant culture is used instead, so formatting
                // still succeeds.
                return CultureInfo.GetCultureInfo(
                    indice >= 0 ? Cultures[indice] : "en-US");
            }
            catch { return CultureInfo.InvariantCulture; }
        }
    }
}
