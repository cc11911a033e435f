namespace WelriFen.Extension.Languages.Contracts.Extend;

// ReSharper disable once InconsistentNaming
// ReSharper disable once InconsistentNaming
internal enum TriggerSceneType
{
    /// <summary>
    /// Typing is 0, the value of an unset TriggerSceneType.
    /// </summary>
    Typing,

    Tab,

    NewCode,

    Code,
}
