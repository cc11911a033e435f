namespace WelriFen.Extension.Web.Models
{
    /// <summary>
    /// A chat request started from the editor (menu or light bulb): the prompt, its action type
    /// and where it came from.
    /// </summary>
    internal class ChatWithAction
    {
        public string Prompt { get; set; }

        public string Type { get; set; }

        public string Source { get; set; }
    }
}
