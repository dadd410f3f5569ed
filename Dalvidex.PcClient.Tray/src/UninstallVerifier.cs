using Dalvidex.PcClient.Shared;

namespace Dalvidex.PcClient.Tray;

/// <summary>
/// Verifies the admin password before an uninstall is allowed to go ahead.
/// </summary>
internal static class UninstallVerifier
{
    /// <summary>
    /// The tray is started with this as its first argument to run only the uninstall check; the
    /// password, when given, is the second argument.
    /// </summary>
    public const string CliFlag = "--verify-uninstall";

    /// <summary>
    /// Returns the process exit code: 0 when verified or when no password is set, 1 when a supplied
    /// password is wrong, 2 when the prompt was cancelled.
    /// </summary>
    public static int RunWithExistingApp(System.Windows.Application app, string[] args)
    {
        if (!AdminPassword.IsSet()) return 0; // nothing is protected yet.

        // Any argument after the flag is taken as the password, so a non-empty one skips the
        // prompt and a wrong one exits with 1 and no retry.
        var supplied = args.Length > 1 ? args[1] : null;
        if (!string.IsNullOrEmpty(supplied))
            return AdminPassword.Verify(supplied) ? 0 : 1;

        string? error = null;
        // The prompt repeats with an error line after each wrong entry; only a correct password or
        // a cancel ends it.
        while (true)
        {
            var window = PasswordWindow.ForUninstall(error);
            window.ShowDialog();
            var inputs = window.Result;
            if (inputs is null) return 2;
            if (AdminPassword.Verify(inputs.Password)) return 0;
            error = SetupText.WrongPassword;
        }
    }
}
