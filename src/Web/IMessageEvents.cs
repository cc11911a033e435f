/*
 * Events from the web page: a bool for theme changes and an int for font changes.
 */
using System;

namespace WelriFen.Extension.Web;

public interface IMessageEvents
{
    event EventHandler<bool> OnThemeChange;

    event EventHandler<int> OnFontChange;
}
