/*
 * Supplies the mod's user-facing strings in English plus twenty other languages, choosing a table
 * from the game's current language on every read, so a language switch shows up on the next
 * property access. There are two sets of tables. One has nine entries per language for the
 * demolition prompt, the warnings and the depth label, indexed by the private Key enum. The other
 * has four entries for the copy dialog, indexed by fixed positions. All tables are built once
 * during type initialization, which checks entry counts and restyles <b> markup, and any language
 * or region without a table falls back to English.
 */
using System;
using System.Collections.Generic;
using Mafi.Localization;

namespace PipeTerrainIgnoreMod
{
    internal static class PipeTerrainTexts
    {
        /// <summary>
        /// The declaration order is the contract here: each member's numeric value is the index of
        /// its string in every array built by Texts, so the positional arguments in s_english and
        /// in each s_byLanguage entry must follow this order. If a member is added without adding a
        /// string to every call, Texts throws during type initialization, which surfaces as a
        /// TypeInitializationException on the first use of any member of this class.
        /// </summary>
        private enum Key
        {
            DemolitionTitle,
            DemolitionPrompt,
            DemolishAll,
            IgnorePipes,
            SelectionCrossesPipesWarning,
            BuriedPipeWarning,
            MiningAreaCrossesPipesWarning,
            UndergroundView,
            /// <summary>
            /// This is the last entry, a composite format string with a single {0} placeholder that
            /// FormatDepth fills; it is the only entry passed to string.Format.
            /// </summary>
            DepthFormat
        }

        /// <summary>
        /// These rich-text tags replace every &lt;b&gt; in ApplyHighlightStyle. They make the
        /// highlighted words bold, 120 percent size and tinted, and HighlightClose closes the three
        /// tags in reverse order so the nesting stays balanced.
        /// </summary>
        private const string HighlightOpen = "<b><size=120%><color=#FFD45A>";
        private const string HighlightClose = "</color></size></b>";

        /// <summary>
        /// Get falls back to this table when neither the full language code nor its prefix before
        /// an underscore has an entry; it is built through Texts like every translation, so its
        /// count is checked and its &lt;b&gt; tags are already restyled.
        /// </summary>
        private static readonly string[] s_english = Texts(
            "Underground pipes in demolition area",
            "The demolition area contains buildings and <b>underground liquid pipes</b>. Should these pipes be demolished as well?",
            "Demolish all",
            "Ignore pipes",
            "Warning: The red selection area crosses underground liquid pipes!",
            "Warning: Underground liquid pipe!",
            "Warning: The mining area crosses underground liquid pipes!",
            "Underground pipe view",
            "Depth: {0}"
        );

        /// <summary>
        /// Keys are the codes produced by GetLanguageCode, with an underscore before any region or
        /// script part, and the case-insensitive comparer lets "DE" or "pt_br" match. Regional
        /// variants such as "de_AT" need no key of their own because Get retries with the part
        /// before the underscore, but "pt_PT" finds no "pt" key and gets English. Because the
        /// initializer uses indexer assignments, a repeated key silently replaces the earlier entry
        /// instead of throwing.
        /// </summary>
        private static readonly Dictionary<string, string[]> s_byLanguage = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            ["de"] = Texts("Unterirdische Rohre im Abrissbereich", "Der Abrissbereich enthält Gebäude und <b>unterirdische Flüssigkeitsrohre</b>. Sollen diese Rohre mit abgerissen werden?", "Alles abreißen", "Rohre ignorieren", "Achtung: Der rote Auswahlbereich kreuzt unterirdische Flüssigkeitsrohre!", "Achtung: Unterirdisches Flüssigkeitsrohr!", "Achtung: Das Abbaugebiet kreuzt unterirdische Flüssigkeitsrohre!", "Unterirdische Rohransicht", "Tiefe: {0}"),
            ["es"] = Texts("Tuberías subterráneas en el área de demolición", "El área de demolición contiene edificios y <b>tuberías de líquidos subterráneas</b>. ¿También se deben demoler estas tuberías?", "Demoler todo", "Ignorar tuberías", "Advertencia: ¡El área de selección roja cruza tuberías de líquidos subterráneas!", "Advertencia: ¡Tubería de líquido subterránea!", "Advertencia: ¡El área de minería cruza tuberías de líquidos subterráneas!", "Vista de tuberías subterráneas", "Profundidad: {0}"),
            ["fr"] = Texts("Canalisations souterraines dans la zone de démolition", "La zone de démolition contient des bâtiments et des <b>canalisations de liquide souterraines</b>. Faut-il également démolir ces canalisations ?", "Tout démolir", "Ignorer les canalisations", "Attention : la zone de sélection rouge traverse des canalisations de liquide souterraines !", "Attention : canalisation de liquide souterraine !", "Attention : la zone minière traverse des canalisations de liquide souterraines !", "Vue des canalisations souterraines", "Profondeur : {0}"),
            ["hu"] = Texts("Föld alatti csövek a bontási területen", "A bontási terület épületeket és <b>föld alatti folyadékcsöveket</b> tartalmaz. Ezeket a csöveket is lebontod?", "Minden bontása", "Csövek kihagyása", "Figyelem: A piros kijelölési terület föld alatti folyadékcsöveket keresztez!", "Figyelem: Föld alatti folyadékcső!", "Figyelem: A bányászati terület föld alatti folyadékcsöveket keresztez!", "Föld alatti csövek nézete", "Mélység: {0}"),
            ["it"] = Texts("Tubi sotterranei nell'area di demolizione", "L'area di demolizione contiene edifici e <b>tubi per liquidi sotterranei</b>. Demolire anche questi tubi?", "Demolisci tutto", "Ignora tubi", "Attenzione: l'area di selezione rossa attraversa tubi per liquidi sotterranei!", "Attenzione: tubo per liquidi sotterraneo!", "Attenzione: l'area mineraria attraversa tubi per liquidi sotterranei!", "Vista tubi sotterranei", "Profondità: {0}"),
            ["ja"] = Texts("解体範囲内の地下パイプ", "解体範囲には建物と<b>地下の液体パイプ</b>が含まれています。これらのパイプも解体しますか？", "すべて解体", "パイプを除外", "警告：赤い選択範囲が地下の液体パイプと交差しています！", "警告：地下の液体パイプ！", "警告：採掘エリアが地下の液体パイプと交差しています！", "地下パイプ表示", "深さ: {0}"),
            ["ko"] = Texts("철거 구역의 지하 파이프", "철거 구역에 건물과 <b>지하 액체 파이프</b>가 포함되어 있습니다. 이 파이프도 철거하시겠습니까?", "모두 철거", "파이프 제외", "경고: 빨간 선택 구역이 지하 액체 파이프와 교차합니다!", "경고: 지하 액체 파이프!", "경고: 채굴 구역이 지하 액체 파이프와 교차합니다!", "지하 파이프 보기", "깊이: {0}"),
            ["nb_NO"] = Texts("Underjordiske rør i rivningsområdet", "Rivningsområdet inneholder bygninger og <b>underjordiske væskerør</b>. Skal disse rørene også rives?", "Riv alt", "Ignorer rør", "Advarsel: Det røde valgområdet krysser underjordiske væskerør!", "Advarsel: Underjordisk væskerør!", "Advarsel: Gruveområdet krysser underjordiske væskerør!", "Vis underjordiske rør", "Dybde: {0}"),
            ["nl"] = Texts("Ondergrondse leidingen in het sloopgebied", "Het sloopgebied bevat gebouwen en <b>ondergrondse vloeistofleidingen</b>. Moeten deze leidingen ook worden gesloopt?", "Alles slopen", "Leidingen negeren", "Waarschuwing: het rode selectiegebied kruist ondergrondse vloeistofleidingen!", "Waarschuwing: ondergrondse vloeistofleiding!", "Waarschuwing: het mijngebied kruist ondergrondse vloeistofleidingen!", "Ondergrondse leidingenweergave", "Diepte: {0}"),
            ["pl"] = Texts("Podziemne rury w obszarze rozbiórki", "Obszar rozbiórki zawiera budynki i <b>podziemne rury cieczy</b>. Czy te rury również mają zostać rozebrane?", "Rozbierz wszystko", "Pomiń rury", "Ostrzeżenie: Czerwony obszar zaznaczenia przecina podziemne rury cieczy!", "Ostrzeżenie: Podziemna rura cieczy!", "Ostrzeżenie: Obszar wydobycia przecina podziemne rury cieczy!", "Widok podziemnych rur", "Głębokość: {0}"),
            ["pt_BR"] = Texts("Tubulações subterrâneas na área de demolição", "A área de demolição contém edifícios e <b>tubulações subterrâneas de líquidos</b>. Essas tubulações também devem ser demolidas?", "Demolir tudo", "Ignorar tubulações", "Aviso: a área de seleção vermelha cruza tubulações subterrâneas de líquidos!", "Aviso: tubulação subterrânea de líquido!", "Aviso: a área de mineração cruza tubulações subterrâneas de líquidos!", "Visão de tubulações subterrâneas", "Profundidade: {0}"),
            ["ru"] = Texts("Подземные трубы в зоне сноса", "В зоне сноса находятся здания и <b>подземные трубопроводы для жидкостей</b>. Снести также эти трубы?", "Снести всё", "Не трогать трубы", "Внимание: красная область выбора пересекает подземные трубопроводы для жидкостей!", "Внимание: подземный трубопровод для жидкостей!", "Внимание: зона добычи пересекает подземные трубопроводы для жидкостей!", "Просмотр подземных труб", "Глубина: {0}"),
            ["sv"] = Texts("Underjordiska rör i rivningsområdet", "Rivningsområdet innehåller byggnader och <b>underjordiska vätskerör</b>. Ska även dessa rör rivas?", "Riv allt", "Ignorera rör", "Varning: Det röda markeringsområdet korsar underjordiska vätskerör!", "Varning: Underjordiskt vätskerör!", "Varning: Gruvområdet korsar underjordiska vätskerör!", "Visa underjordiska rör", "Djup: {0}"),
            ["tr"] = Texts("Yıkım alanındaki yer altı boruları", "Yıkım alanında binalar ve <b>yer altı sıvı boruları</b> var. Bu borular da yıkılsın mı?", "Tümünü yık", "Boruları yoksay", "Uyarı: Kırmızı seçim alanı yer altı sıvı borularını kesiyor!", "Uyarı: Yer altı sıvı borusu!", "Uyarı: Maden alanı yer altı sıvı borularını kesiyor!", "Yer altı boru görünümü", "Derinlik: {0}"),
            ["uk"] = Texts("Підземні труби в зоні знесення", "У зоні знесення є будівлі та <b>підземні трубопроводи для рідин</b>. Знести також ці труби?", "Знести все", "Не чіпати труби", "Увага: червона область вибору перетинає підземні трубопроводи для рідин!", "Увага: підземний трубопровід для рідин!", "Увага: зона видобутку перетинає підземні трубопроводи для рідин!", "Перегляд підземних труб", "Глибина: {0}"),
            ["zh_Hans"] = Texts("拆除区域内的地下管道", "拆除区域包含建筑和<b>地下液体管道</b>。是否也拆除这些管道？", "全部拆除", "忽略管道", "警告：红色选择区域与地下液体管道相交！", "警告：地下液体管道！", "警告：采矿区域与地下液体管道相交！", "地下管道视图", "深度：{0}"),
            ["zh_Hant"] = Texts("拆除區域內的地下管線", "拆除區域包含建築物和<b>地下液體管線</b>。是否也拆除這些管線？", "全部拆除", "忽略管線", "警告：紅色選取區域與地下液體管線交叉！", "警告：地下液體管線！", "警告：採礦區域與地下液體管線交叉！", "地下管線檢視", "深度：{0}"),
            ["cs"] = Texts("Podzemní potrubí v oblasti demolice", "Oblast demolice obsahuje budovy a <b>podzemní potrubí pro kapaliny</b>. Mají se zbourat i tato potrubí?", "Zbourat vše", "Vynechat potrubí", "Varování: Červená oblast výběru protíná podzemní potrubí pro kapaliny!", "Varování: Podzemní potrubí pro kapaliny!", "Varování: Těžební oblast protíná podzemní potrubí pro kapaliny!", "Zobrazení podzemních potrubí", "Hloubka: {0}"),
            ["et"] = Texts("Maa-alused torud lammutusalal", "Lammutusala sisaldab hooneid ja <b>maa-aluseid vedelikutorusid</b>. Kas need torud tuleb samuti lammutada?", "Lammuta kõik", "Jäta torud alles", "Hoiatus: Punane valikuala ristub maa-aluste vedelikutorudega!", "Hoiatus: Maa-alune vedelikutoru!", "Hoiatus: Kaevandusala ristub maa-aluste vedelikutorudega!", "Maa-aluste torude vaade", "Sügavus: {0}"),
            ["ca"] = Texts("Canonades subterrànies a l'àrea de demolició", "L'àrea de demolició conté edificis i <b>canonades subterrànies de líquids</b>. També s'han d'enderrocar aquestes canonades?", "Enderroca-ho tot", "Ignora les canonades", "Avís: l'àrea de selecció vermella creua canonades subterrànies de líquids!", "Avís: canonada subterrània de líquids!", "Avís: l'àrea minera creua canonades subterrànies de líquids!", "Vista de canonades subterrànies", "Profunditat: {0}")
        };

        /// <summary>
        /// GetCopy falls back to this table; its fixed order is title, prompt, affirmative button,
        /// negative button, which the copy properties read as indices 0 to 3.
        /// </summary>
        private static readonly string[] s_copyEnglish = CopyTexts(
            "Underground pipes in copy area",
            "The copy area contains buildings and <b>underground liquid pipes</b>. Copy these pipes as well?",
            "Yes",
            "No"
        );

        /// <summary>
        /// This table uses the same key scheme and prefix fallback as s_byLanguage but is looked up
        /// separately by GetCopy, so a language present in only one table falls back to English
        /// only for that table's strings.
        /// </summary>
        private static readonly Dictionary<string, string[]> s_copyByLanguage = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            ["de"] = CopyTexts("Unterirdische Rohre im Kopierbereich", "Der Kopierbereich enthält Gebäude und <b>unterirdische Flüssigkeitsrohre</b>. Sollen diese Rohre mitkopiert werden?", "Ja", "Nein"),
            ["es"] = CopyTexts("Tuberías subterráneas en el área de copia", "El área de copia contiene edificios y <b>tuberías de líquidos subterráneas</b>. ¿Copiar también estas tuberías?", "Sí", "No"),
            ["fr"] = CopyTexts("Conduites souterraines dans la zone de copie", "La zone de copie contient des bâtiments et des <b>conduites de liquide souterraines</b>. Copier aussi ces conduites ?", "Oui", "Non"),
            ["hu"] = CopyTexts("Föld alatti csövek a másolási területen", "A másolási terület épületeket és <b>föld alatti folyadékcsöveket</b> tartalmaz. Ezeket a csöveket is másolja?", "Igen", "Nem"),
            ["it"] = CopyTexts("Tubi sotterranei nell'area di copia", "L'area di copia contiene edifici e <b>tubi per liquidi sotterranei</b>. Copiare anche questi tubi?", "Sì", "No"),
            ["ja"] = CopyTexts("コピー範囲内の地下パイプ", "コピー範囲には建物と<b>地下の液体パイプ</b>が含まれています。これらのパイプもコピーしますか？", "はい", "いいえ"),
            ["ko"] = CopyTexts("복사 영역의 지하 파이프", "복사 영역에 건물과 <b>지하 액체 파이프</b>가 포함되어 있습니다. 이 파이프도 복사하시겠습니까?", "예", "아니요"),
            ["nb_NO"] = CopyTexts("Underjordiske rør i kopieringsområdet", "Kopieringsområdet inneholder bygninger og <b>underjordiske væskerør</b>. Skal disse rørene også kopieres?", "Ja", "Nei"),
            ["nl"] = CopyTexts("Ondergrondse leidingen in het kopieergebied", "Het kopieergebied bevat gebouwen en <b>ondergrondse vloeistofleidingen</b>. Ook deze leidingen kopiëren?", "Ja", "Nee"),
            ["pl"] = CopyTexts("Podziemne rury w obszarze kopiowania", "Obszar kopiowania zawiera budynki i <b>podziemne rury cieczy</b>. Skopiować również te rury?", "Tak", "Nie"),
            ["pt_BR"] = CopyTexts("Tubulações subterrâneas na área de cópia", "A área de cópia contém edifícios e <b>tubulações subterrâneas de líquidos</b>. Copiar também essas tubulações?", "Sim", "Não"),
            ["ru"] = CopyTexts("Подземные трубы в области копирования", "В области копирования находятся здания и <b>подземные трубопроводы для жидкостей</b>. Копировать также эти трубы?", "Да", "Нет"),
            ["sv"] = CopyTexts("Underjordiska rör i kopieringsområdet", "Kopieringsområdet innehåller byggnader och <b>underjordiska vätskerör</b>. Ska även dessa rör kopieras?", "Ja", "Nej"),
            ["tr"] = CopyTexts("Kopyalama alanındaki yer altı boruları", "Kopyalama alanında binalar ve <b>yer altı sıvı boruları</b> var. Bu borular da kopyalansın mı?", "Evet", "Hayır"),
            ["uk"] = CopyTexts("Підземні труби в області копіювання", "В області копіювання є будівлі та <b>підземні трубопроводи для рідин</b>. Копіювати також ці труби?", "Так", "Ні"),
            ["zh_Hans"] = CopyTexts("复制区域内的地下管道", "复制区域包含建筑和<b>地下液体管道</b>。是否也复制这些管道？", "是", "否"),
            ["zh_Hant"] = CopyTexts("複製區域內的地下管線", "複製區域包含建築物和<b>地下液體管線</b>。是否也複製這些管線？", "是", "否"),
            ["cs"] = CopyTexts("Podzemní potrubí v oblasti kopírování", "Oblast kopírování obsahuje budovy a <b>podzemní potrubí pro kapaliny</b>. Kopírovat také tato potrubí?", "Ano", "Ne"),
            ["et"] = CopyTexts("Maa-alused torud kopeerimisalal", "Kopeerimisala sisaldab hooneid ja <b>maa-aluseid vedelikutorusid</b>. Kas need torud samuti kopeerida?", "Jah", "Ei"),
            ["ca"] = CopyTexts("Canonades subterrànies a l'àrea de còpia", "L'àrea de còpia conté edificis i <b>canonades subterrànies de líquids</b>. També s'han de copiar aquestes canonades?", "Sí", "No")
        };

        /// <summary>
        /// Each property resolves the language again on every read and nothing is cached, so a
        /// caller that stores the returned string keeps the language that was active at that
        /// moment.
        /// </summary>
        internal static string DemolitionTitle => Get(Key.DemolitionTitle);
        internal static string DemolitionPrompt => Get(Key.DemolitionPrompt);
        internal static string DemolishAll => Get(Key.DemolishAll);
        internal static string IgnorePipes => Get(Key.IgnorePipes);
        internal static string SelectionCrossesPipesWarning => Get(Key.SelectionCrossesPipesWarning);
        internal static string BuriedPipeWarning => Get(Key.BuriedPipeWarning);
        internal static string MiningAreaCrossesPipesWarning => Get(Key.MiningAreaCrossesPipesWarning);
        internal static string UndergroundView => Get(Key.UndergroundView);
        /// <summary>
        /// These properties index the four-entry arrays directly, so the literal positions must
        /// stay in step with the argument order of every CopyTexts call.
        /// </summary>
        internal static string CopyTitle => GetCopy(0);
        internal static string CopyPrompt => GetCopy(1);
        internal static string Yes => GetCopy(2);
        internal static string No => GetCopy(3);

        /// <summary>
        /// Fills the translated template using the current culture's default integer formatting;
        /// for depth 12 with German active, the result is "Tiefe: 12". Any extra brace in a
        /// translated template would make string.Format throw a FormatException.
        /// </summary>
        internal static string FormatDepth(int depth) => string.Format(Get(Key.DepthFormat), depth);

        /// <summary>
        /// Resolves a string in up to three steps: the exact language code, then the part before
        /// the first underscore, then English. For example, "zh_Hans" matches directly, "de_CH"
        /// misses and retries "de" to return German, and "en_US" misses twice and returns
        /// s_english. Casting key to int indexes the matched array, and Texts guarantees that array
        /// has one slot per Key member.
        /// </summary>
        private static string Get(Key key)
        {
            string language = GetLanguageCode();
            if (!s_byLanguage.TryGetValue(language, out string[] text))
            {
                // The check separator > 0 skips both a missing underscore (-1) and a leading
                // underscore, which would otherwise produce an empty prefix.
                int separator = language.IndexOf('_');
                if (separator > 0)
                    s_byLanguage.TryGetValue(language.Substring(0, separator), out text);
            }

            // On a miss, TryGetValue assigns null to text, so text is still null only when both
            // lookups failed, and that selects the English array.
            return text != null ? text[(int)key] : s_english[(int)key];
        }

        /// <summary>
        /// Prefers the file name of the game's current language and strips a trailing ".json"
        /// regardless of case. It falls back to the current culture name when that file name is
        /// null, empty or whitespace. Hyphens become underscores so a culture name such as "pt-BR"
        /// matches the key "pt_BR". For example, "nb_NO.json" becomes "nb_NO", and the culture name
        /// "de-DE" becomes "de_DE", which Get then reduces to "de".
        /// </summary>
        private static string GetLanguageCode()
        {
            string language = LocalizationManager.CurrentLangInfo.FileName;
            if (string.IsNullOrWhiteSpace(language))
                language = LocalizationManager.CurrentCultureInfo.Name;
            if (language.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                language = language.Substring(0, language.Length - ".json".Length);

            return language.Replace('-', '_');
        }

        /// <summary>
        /// Mirrors Get against the copy tables. The index is not range-checked here, so only 0 to 3
        /// are valid, matching the four entries that CopyTexts enforces.
        /// </summary>
        private static string GetCopy(int index)
        {
            string language = GetLanguageCode();
            if (!s_copyByLanguage.TryGetValue(language, out string[] text))
            {
                int separator = language.IndexOf('_');
                if (separator > 0)
                    s_copyByLanguage.TryGetValue(language.Substring(0, separator), out text);
            }

            return text != null ? text[index] : s_copyEnglish[index];
        }

        /// <summary>
        /// Runs during static initialization for every language table. Comparing against
        /// Enum.GetValues ties the expected count to the Key enum, so the check stays correct when
        /// members are added. A mismatch throws, and then every later access to the class fails
        /// with a TypeInitializationException.
        /// </summary>
        private static string[] Texts(params string[] texts)
        {
            if (texts.Length != Enum.GetValues(typeof(Key)).Length)
                throw new InvalidOperationException("An Underground Pipes translation has an incorrect number of text entries.");

            return ApplyHighlightStyle(texts);
        }

        private static string[] CopyTexts(params string[] texts)
        {
            // The copy dialog has no enum, so its count is the literal 4, which must change
            // together with the GetCopy indices and the copy properties.
            if (texts.Length != 4)
                throw new InvalidOperationException("An Underground Pipes copy-dialog translation has an incorrect number of text entries.");

            return ApplyHighlightStyle(texts);
        }

        // Replaces <b>...</b> markup with the yellow highlight tags.
        private static string[] ApplyHighlightStyle(string[] texts)
        {
            // Rewrites the params array in place and returns the same instance; each call site
            // passes a fresh array, so no two tables share storage. Tags are replaced one at a
            // time rather than as pairs, so each <b> needs its own </b> in the source text for the
            // output to nest correctly.
            for (int i = 0; i < texts.Length; i++)
                texts[i] = texts[i].Replace("<b>", HighlightOpen).Replace("</b>", HighlightClose);

            return texts;
        }
    }
}
