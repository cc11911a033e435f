/*
 * Provides an auth service, picked by the manager for the SSO sub login type, whose members do no
 * work: the queries return false or null and every action completes at once with no side effects.
 */
using WelriFen.Extension.Auth.TencentCloudAuth.Model;
using OpenTelemetry.Trace;
using System.Collections.Generic;
using System.Threading.Tasks;


namespace WelriFen.Extension.Auth.TencentCloudAuth.Service
{
    public class DomainService : ISolvevexCloudAuthService
    {
        public void Cancel()
        {
        }

        public Task<bool> DoAuthFromLocalAsync(TelemetrySpan traceSpan)
        {
            // Completing with false makes the manager skip its daily token refresh timer.
            return Task.FromResult(false);
        }

        public AccountInfo GetAccountInfo()
        {
            return null;
        }

        public Task<List<AccountInfo>> GetAccountListAsync(string token, TelemetrySpan traceSpan)
        {
            // The result is a null list rather than an empty one.
            return Task.FromResult<List<AccountInfo>>(null);
        }

        public void LoginAbort()
        {
        }

        public Task LoginAsync(TelemetrySpan rootSpan)
        {
            return Task.CompletedTask;
        }

        public Task LoginToEnterpriseAsync(AccountInfo account, TelemetrySpan traceSpan, int maxRetry = 1)
        {
            return Task.CompletedTask;
        }

        public Task RefreshTokenAsync(TelemetrySpan traceSpan)
        {
            return Task.CompletedTask;
        }
    }
}
