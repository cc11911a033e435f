using System;

namespace WelriFen.Extension.Web
{
    /// <summary>
    /// The font event carries an integer size.
    /// </summary>
    public interface IMessageEvents
    {
        event EventHandler<bool> OnThemeChange;

        event EventHandler<int> OnFontChange;
    }
}
