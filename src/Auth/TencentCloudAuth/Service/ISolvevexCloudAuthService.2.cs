using System.Collections.Generic;
using System.Threading.Tasks;
using WelriFen.Extension.Auth.TencentCloudAuth.Model;
using OpenTelemetry.Trace;

namespace WelriFen.Extension.Auth.TencentCloudAuth.Service
{
    /// <summary>
    /// Each call accepts a telemetry span so the auth steps are recorded under the caller's trace.
    /// </summary>
    public interface ISolvevexCloudAuthService
    {
        Task LoginAsync(TelemetrySpan rootSpan);

        void LoginAbort();

        /// <summary>
        /// maxRetry defaults to one attempt; callers raise it to retry the enterprise login.
        /// </summary>
        Task LoginToEnterpriseAsync(AccountInfo account, TelemetrySpan traceSpan, int maxRetry = 1);

        void Cancel();

        Task<bool> DoAuthFromLocalAsync(TelemetrySpan traceSpan);

        Task RefreshTokenAsync(TelemetrySpan traceSpan);

        Task<List<AccountInfo>> GetAccountListAsync(string token, TelemetrySpan traceSpan);

        AccountInfo GetAccountInfo();
    }
}
