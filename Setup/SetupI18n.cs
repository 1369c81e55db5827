/*
 * Holds the wizard's strings as French and English pairs keyed by name, and one static current
 * language that picks which of the pair Get returns. The language is process-wide state:
 * SetLanguage changes every later lookup, in any window or test, while texts already placed on
 * controls stay as they were until fetched again. Texts is declared after CurrentLanguage, but
 * both are initialized before Get can run.
 */
using System.Collections.Generic;
using System.Globalization;

namespace EvnoBex
{
    /// <summary>
    /// The setup's texts in French and English. The language starts as French when the system's
    /// UI language is French, else English.
    /// </summary>
    public static class SetupI18n
    {
        /// <summary>
        /// TwoLetterISOLanguageName drops the region, so fr-FR and fr-CA both give "fr", while
        /// de-DE gives "de" and so "en"; the culture is read once, when the class is first used.
        /// </summary>
        public static string CurrentLanguage { get; private set; } = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "fr" ? "fr" : "en";

        public static void SetLanguage(string lang)
        {
            // The value is stored unchecked: SetLanguage("de") keeps CurrentLanguage as "de", and
            // Get then falls back to English just as it does for "en".
            CurrentLanguage = lang;
        }

        /// <summary>
        /// "fr" gives the French text; any other language gives the English one.
        /// </summary>
        public static string Get(string key)
        {
            // For example, Get("BTN_NEXT") gives "Suivant >" under "fr" and "Next >" otherwise; a
            // key absent from Texts makes the dictionary indexer throw KeyNotFoundException
            // instead of returning a fallback.
            return Texts[key][CurrentLanguage == "fr" ? 0 : 1];
        }

        // Chaque clé : le texte français, puis l'anglais
        private static readonly Dictionary<string, string[]> Texts = new Dictionary<string, string[]>
        {
            { "TITLE_WINDOW", new[] { "Installation de QUASATRO", "QUASATRO Setup" } },
            { "HEADER_TITLE", new[] { "QUASATRO - Web Download Manager", "QUASATRO - Web Download Manager" } },
            { "HEADER_SUBTITLE", new[] { "Cet assistant va installer QUASATRO sur votre ordinateur.", "This wizard will install QUASATRO on your computer." } },
            { "STEP1_INTRO", new[] { "Lisez le contrat de licence suivant :", "Please read the following license agreement:" } },
            { "LBL_LANG", new[] { "Langue :", "Language:" } },
            { "STEP1_ACCEPT", new[] { "J'accepte les termes du contrat de licence", "I accept the terms of the license agreement" } },
            { "STEP1_DECLINE", new[] { "Je n'accepte pas les termes du contrat de licence", "I do not accept the terms of the license agreement" } },
            { "STEP2_DEST", new[] { "Dossier de destination :", "Destination folder:" } },
            { "STEP2_BROWSE", new[] { "Parcourir...", "Browse..." } },
            { "STEP2_OPTIONS", new[] { "Options supplémentaires :", "Additional options:" } },
            { "STEP2_AUTOSTART", new[] { "Lancer QUASATRO au démarrage de Windows", "Start QUASATRO with Windows" } },
            { "STEP2_DESKTOP", new[] { "Créer un raccourci sur le Bureau", "Create a desktop shortcut" } },
            { "STEP2_STARTMENU", new[] { "Créer un raccourci dans le menu Démarrer", "Create a Start Menu shortcut" } },
            { "STEP2_LAUNCH", new[] { "Lancer QUASATRO à la fin de l'installation", "Launch QUASATRO when setup is finished" } },
            { "STEP3_INSTALLING", new[] { "Installation en cours...", "Installing..." } },
            { "STEP3_WAIT", new[] { "Veuillez patienter pendant l'installation de QUASATRO.", "Please wait while QUASATRO is being installed." } },
            { "STEP3_FINISHED_HEADER", new[] { "Installation terminée", "Setup complete" } },
            { "STEP3_FINISHED_DESC", new[] { "Cliquez sur Terminer pour quitter l'assistant.", "Click Finish to exit the wizard." } },
            { "STEP3_STATUS_AUTOSTART", new[] { "QUASATRO est installé et démarrera avec Windows.", "QUASATRO is installed and will start with Windows." } },
            { "STEP3_STATUS_COMPLETE", new[] { "QUASATRO est installé.", "QUASATRO is installed." } },
            { "BTN_BACK", new[] { "< Précédent", "< Back" } },
            { "BTN_NEXT", new[] { "Suivant >", "Next >" } },
            { "BTN_INSTALL", new[] { "Installer", "Install" } },
            { "BTN_FINISH", new[] { "Terminer", "Finish" } },
            { "BTN_CANCEL", new[] { "Annuler", "Cancel" } },
            { "ERR_PATH", new[] { "Veuillez choisir un dossier d'installation.", "Please choose an installation folder." } },
            { "ERR_TITLE_WARN", new[] { "Attention", "Warning" } },
            { "ERR_TITLE_ERROR", new[] { "Erreur", "Error" } },
            { "ERR_INSTALL_MSG", new[] { "L'installation a échoué : ", "Setup failed: " } },
        };
    }
}
