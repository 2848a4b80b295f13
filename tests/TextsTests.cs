/*
 * Switches the game's global language and culture settings, reads the mod's texts, and checks
 * which translation comes back. Every switch is undone in a finally block, so later tests see the
 * original language.
 */
using System.Globalization;
using System.Linq;
using Mafi.Localization;
using Xunit;

namespace PipeTerrainIgnoreMod.Tests
{
    /// <summary>Job 11: the texts follow the name of the game's language file.</summary>
    public class TextsTests
    {
        /// <summary>
        /// Reads UndergroundView under the given file name and culture, then restores both globals
        /// even if the read throws.
        /// </summary>
        private static string UndergroundViewIn(string fileName, string culture = "")
        {
            LangInfo language = LocalizationManager.CurrentLangInfo;
            CultureInfo cultureInfo = LocalizationManager.CurrentCultureInfo;
            LocalizationManager.CurrentLangInfo = new LangInfo(fileName);
            LocalizationManager.CurrentCultureInfo = new CultureInfo(culture);
            try
            {
                return PipeTerrainTexts.UndergroundView;
            }
            finally
            {
                LocalizationManager.CurrentLangInfo = language;
                LocalizationManager.CurrentCultureInfo = cultureInfo;
            }
        }

        [Fact]
        public void ToolbarButtonFollowsTheGameLanguage()
        {
            LangInfo language = LocalizationManager.CurrentLangInfo;
            LocalizationManager.CurrentLangInfo = new LangInfo("de.json");
            try
            {
                // The host is created after the switch, and the toolbar button must already carry
                // the German text.
                using var host = new ModHost();
                Assert.Equal("Unterirdische Rohransicht", host.World.Toolbar.Buttons.Single().Text);
            }
            finally
            {
                LocalizationManager.CurrentLangInfo = language;
            }
        }

        [Fact]
        public void LanguageComesFromFileNameThenItsPrefixThenEnglishOrFromCultureWhenBlank()
        {
            Assert.Equal("Visão de tubulações subterrâneas", UndergroundViewIn("pt-BR.json"));
            Assert.Equal("Underground pipe view", UndergroundViewIn("xx.json"));
            // A blank file name falls back to the culture, here French.
            Assert.Equal("Vue des canalisations souterraines", UndergroundViewIn(" ", "fr-FR"));
            // de-AT takes the German text through its de prefix, while pt-PT gets English, so the
            // prefix fallback does not pick pt-BR.
            Assert.Equal("Unterirdische Rohransicht", UndergroundViewIn("de-AT.json"));
            Assert.Equal("Underground pipe view", UndergroundViewIn("pt-PT.json"));
        }

        [Fact]
        public void BoldMarkupBecomesTheHighlight()
        {
            // The bold tags in the prompt must come out as bold, enlarged, coloured highlight
            // markup.
            Assert.Contains("<b><size=120%><color=#FFD45A>underground liquid pipes</color></size></b>", PipeTerrainTexts.DemolitionPrompt);
        }
    }
}
