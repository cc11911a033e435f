namespace WelriFen.Extension.Web.Contracts
{
    /// <summary>
    /// The model settings as a JSON string; an empty payload asks for the stored ones.
    /// </summary>
    internal class UpdateModelSettingMessage : IDEWebMessage<string>
    {
        public static readonly string CMD = "telralio/update-model-setting";

        public UpdateModelSettingMessage()
        {
            Command = CMD;
        }
    }

    /// <summary>
    /// The name of the chat model in use; an empty payload asks for the stored one.
    /// </summary>
    internal class UpdateCurrentChatModelMessage : IDEWebMessage<string>
    {
        public static readonly string CMD = "telralio/update-current-chat-model";

        public UpdateCurrentChatModelMessage()
        {
            Command = CMD;
        }
    }

    /// <summary>
    /// Flags of the notices that the page shows only once, by name.
    /// </summary>
    internal class UpdateSingleUseNotifyFlagMessage : IDEWebMessage<System.Collections.Generic.Dictionary<string, bool>>
    {
        public static readonly string CMD = "telralio/update-single-use-notify-flag";

        public UpdateSingleUseNotifyFlagMessage()
        {
            Command = CMD;
        }
    }

    /// <summary>
    /// The editor's font size, so the page follows it.
    /// </summary>
    internal class FontSizeMessage : IDEWebMessage<FontSizeMessage.FontSizeParams>
    {
        public static readonly string CMD = "telralio/font-size";

        public FontSizeMessage()
        {
            Command = CMD;
        }

        internal class FontSizeParams
        {
            [Newtonsoft.Json.JsonProperty("size")]
            public int Size { get; set; }

            /// <summary>
            /// Filled from the shell's FontInfo record, whose field has this name.
            /// </summary>
            [Newtonsoft.Json.JsonProperty("wPointSize")]
            public int PointSize { get; set; }
        }
    }
}
