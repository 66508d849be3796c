using System.Globalization;
namespace evrilix.CSharpScript.Utilities
{
    /// <summary>
    /// Class holding language resources to display things like error messages in the language of the current UI culture.
    /// </summary>
    /// <remarks>
    /// German texts are used if the current UI culture is German, English texts otherwise.
    /// </remarks>
    public static class LanguageResources
    {
        #region Constants

        private static readonly string DE_AtLine = @"In Zeile";
        private static readonly string DE_Column = @"Spalte";
        private static readonly string DE_CompilationError = @"Kompilierfehler";
        private static readonly string DE_Errors = @"Fehler";
        private static readonly string DE_Warnings = @"Warnungen";
        private static readonly string DE_GenericScriptError = @"Fehler beim Ausführen des Scripts, bitte versuchen Sie es erneut.";
        private static readonly string DE_OpenScriptFileDialogTitle = @"C#-Skriptdatei öffnen";
        private static readonly string DE_Line = @"Zeile";
        private static readonly string DE_OriginalScript = @"im ursprünglichen Script";

        #endregion

        #region Properties

        /// <summary>
        /// Message for AtLine.
        /// </summary>
        public static readonly string AtLine;

        /// <summary>
        /// Message for Column.
        /// </summary>
        public static readonly string Column;

        /// <summary>
        /// Message for CompilationError.
        /// </summary>
        public static readonly string CompilationError;  

        /// <summary>
        /// Message for Errors.
        /// </summary>
        public static readonly string Errors;

        /// <summary>
        /// Message for GenericScriptError.
        /// </summary>
        public static readonly string GenericScriptError;

        /// <summary>
        /// Message for Line.
        /// </summary>
        public static readonly string Line;

        /// <summary>
        /// Message for OpenScriptFileDialogTitle.
        /// </summary>
        public static readonly string OpenScriptFileDialogTitle;

        /// <summary>
        /// Message for OriginalScript.
        /// </summary>
        public static readonly string OriginalScript;

        /// <summary>
        /// Message for Warnings.
        /// </summary>
        public static readonly string Warnings;

        static LanguageResources()
        {
            // The static constructor runs once per AppDomain on first use, so the UI culture is
            // read only once and later culture changes do not switch the texts. English values are
            // set first and replaced only for German.
            AtLine = "at line";
            Column = "Column";
            CompilationError = "Compilation Error";
            Errors = "Errors";
            GenericScriptError = "An error occured while executing the script, please try again.";
            Line = "line";
            OpenScriptFileDialogTitle = "Open C#-Script File";
            OriginalScript = "in original script";
            Warnings = "Warnings";
            // TwoLetterISOLanguageName is "de" for every German culture, such as de-DE and de-AT.
            // The invariant culture yields "iv" and stays English.
            if (CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToUpper() == "DE")
            {
                AtLine = DE_AtLine;
                Column = DE_Column;
                CompilationError = DE_CompilationError;
                Errors = DE_Errors;
                GenericScriptError = DE_GenericScriptError;
                Line = DE_Line;
                OpenScriptFileDialogTitle = DE_OpenScriptFileDialogTitle;
                OriginalScript = DE_OriginalScript;
                Warnings = DE_Warnings;
            }
        }
        #endregion
    }
}
