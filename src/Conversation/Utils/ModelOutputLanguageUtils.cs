/*
 * Gives the model output language setting.
 */
namespace WelriFen.Extension.Conversation.Utils
{
    internal class ModelOutputLanguageUtils
    {
        internal class ModelResponseLanguage
        {
            public const string English = "English";
            public const string Chinese = "中文";
            public const string Default = "Default";
        }

        internal class ModelOutputLanguage
        {
            public string LanguageText { get; set; }

            public string LanguageValue { get; set; }

        }

        /// <summary>
        /// Returns a new object on each call, always set to Chinese. Its LanguageText matches
        /// ModelResponseLanguage.Chinese, and its LanguageValue is the identifier "Chinese".
        /// </summary>
        public static ModelOutputLanguage GetModelOutputLanguage()//获取模型输出语言
        {
            ModelOutputLanguage modelOutputLanguage = new ModelOutputLanguage();
            string languageValue = "Chinese";
            modelOutputLanguage.LanguageText = "中文";
            modelOutputLanguage.LanguageValue = languageValue;

            return modelOutputLanguage;
        }

    }
}
