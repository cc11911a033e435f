/*
 * Contract for shared extension status. It exposes the current StatusManager.STATUS and raises
 * StatusChange and AuthChange. It takes notices of LSP start, loading and document opens. It also
 * holds settable references to the authentication manager, a NewVersion value and an activated
 * flag, each with a matching getter.
 */
using WelriFen.Extension.Auth;
using WelriFen.Extension.Languages.Contracts.Extend;
using System;

namespace WelriFen.Extension.Status;

/// <summary>
/// 状态管理器.
/// </summary>
internal interface IStatusManager
{
    event EventHandler<StatusManager.STATUS> StatusChange;

    event EventHandler<bool> AuthChange;

    /// <summary>
    /// 启动 LSP 过程.
    /// </summary>
    void StartLsp(bool success);

    /// <summary>
    /// 获取当前状态.
    /// </summary>
    StatusManager.STATUS GetStatus();

    /// <summary>
    /// 是否处于加载中.
    /// </summary>
    void Loading(bool loading);

    /// <summary>
    /// 文件打开.
    /// </summary>
    void RefreshDocumentDidOpen();

    void SetAuthenticationManager(IAuthenticationManager authenticationManager);

    IAuthenticationManager GetAuthenticationManager();

    void SetNewVersion(NewVersion newVersion);

    NewVersion GetNewVersion();

    void SetActivated(bool activated);

    bool IsActivated();
}
