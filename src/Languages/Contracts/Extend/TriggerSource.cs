/*
 * Records how an action started; default(TriggerSource) is Shortcut, because its value is zero.
 */
namespace WelriFen.Extension.Languages.Contracts.Extend
{
    internal enum TriggerSource
    {
        Shortcut = 0,
        Auto = 1,
    }
}
