using WelriFen.Extension.Auth.TencentCloudAuth.Model;
using OpenTelemetry.Trace;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace WelriFen.Extension.Auth.TencentCloudAuth.Service;

/// <summary>
/// Async members take a TelemetrySpan from the caller, and none takes a CancellationToken.
/// LoginAbort and Cancel are separate synchronous members.
/// </summary>
public interface ISolvevexCloudAuthService
{
    /// <summary>
    /// 登录.
    /// </summary>
    /// <param name="rootSpan">span</param>
    Task LoginAsync(TelemetrySpan rootSpan);

    /// <summary>
    /// 中断登录.
    /// </summary>
    void LoginAbort();

    /// <summary>
    /// 登录到企业.
    /// </summary>
    /// <param name="account">账号信息</param>
    /// <param name="traceSpan">Span</param>
    /// <param name="maxRetry">最大重试次数</param>
    Task LoginToEnterpriseAsync(AccountInfo account, TelemetrySpan traceSpan, int maxRetry = 1);

    /// <summary>
    /// 取消.
    /// </summary>
    void Cancel();

    /// <summary>
    /// 从本地获取账户信息.
    /// </summary>
    /// <param name="traceSpan">span</param>
    /// <returns>从本地恢复登录状态</returns>
    Task<bool> DoAuthFromLocalAsync(TelemetrySpan traceSpan);

    /// <summary>
    /// 刷新token.
    /// </summary>
    /// <param name="traceSpan">span</param>
    Task RefreshTokenAsync(TelemetrySpan traceSpan);

    /// <summary>
    /// Needs a token as input, unlike LoginAsync, which takes only a span.
    /// </summary>
    Task<List<AccountInfo>> GetAccountListAsync(string token, TelemetrySpan traceSpan);

    /// <summary>
    /// 获取账号信息.
    /// </summary>
    AccountInfo GetAccountInfo();
}
