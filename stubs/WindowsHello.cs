// Plain stand-in for Windows Hello (Windows.Security.Credentials.UI), a Windows device service:
// it asks for nothing and answers Verified, so the Vault opens where Windows Hello is absent.
namespace Windows.Security.Credentials.UI;

internal enum UserConsentVerificationResult { Verified, DeviceNotPresent, NotConfiguredForUser, DisabledByPolicy, DeviceBusy, RetriesExhausted, Canceled }

internal static class UserConsentVerifierInterop
{
    public static Task<UserConsentVerificationResult> RequestVerificationForWindowAsync(IntPtr window, string message) =>
        Task.FromResult(UserConsentVerificationResult.Verified);
}
