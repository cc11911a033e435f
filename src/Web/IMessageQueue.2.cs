using System;

namespace WelriFen.Extension.Web
{
    /// <summary>
    /// Actions are queued to run later instead of immediately by the caller.
    /// </summary>
    internal interface IMessageQueue
    {
        void Enqueue(Action task);
    }
}
