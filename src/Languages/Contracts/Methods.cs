/*
 * Method name strings for the document notifications and the accept-completion notification.
 */
namespace WelriFen.Extension.Languages.Contracts
{
    class Methods
    {
        /// <summary>
        /// These are static readonly rather than const, so they are read at run time and cannot
        /// serve as switch case labels.
        /// </summary>
        public static readonly string TEXT_DOCUMENT_DID_OPEN = "textDocument/didOpen";
        public static readonly string TEXT_DOCUMENT_DID_CHANGE = "textDocument/didChange";
        public static readonly string TEXT_DOCUMENT_DID_CLOSE = "textDocument/didClose";
        public static readonly string TEXT_DOCUMENT_DID_FOCUS = "textDocument/didFocus";
        public static readonly string TELRALIO_NOTIFY_ACCEPT_COMPLETION = "telralio-notify/accept-completion";
    }
}
