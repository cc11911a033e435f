namespace WelriFen.Extension.Conversation.Utils
{
    /// <summary>
    /// Reports which language the model should answer in.
    /// </summary>
    internal class ModelOutputLanguageUtils
    {
        internal class ModelResponseLanguage
        {
            public const string English = "English";
            public const string Chinese = "中文";
            public const string Default = "Default";
        }

        internal class MODELOUTPUTLAN
        {
            public string Languagetext { get; set; }

            public string LanguageValue { get; set; }

        }

        /// <summary>
        /// Always returns the Chinese pair. The display text is the ModelResponseLanguage.Chinese
        /// constant and the value is "Chinese". No setting is read.
        /// </summary>
        public static MODELOUTPUTLAN GetModelOutputLanguage()//获取模型输出语言
        {
            MODELOUTPUTLAN mODELOUTPUTLAN = new MODELOUTPUTLAN();
            string languageValue = "Chinese";
            mODELOUTPUTLAN.Languagetext = "中文";
            mODELOUTPUTLAN.LanguageValue = languageValue;

            return mODELOUTPUTLAN;
        }

    }
}
