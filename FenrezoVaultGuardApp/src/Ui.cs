/*
 * Shared helpers for message boxes and input parsing. Every box uses the given owner window and
 * the same caption. The Pro helpers read LicenseManager.IsPro on every call rather than caching
 * it.
 */
using System.Windows;
using Fenrezo.VaultGuard.Core.Licensing;

namespace Fenrezo.VaultGuard.App;

internal static class Ui
{
    public const string Title = "Fenrezo VaultGuard";

    public static void Error(Window owner, string message)
        => MessageBox.Show(owner, message, Title, MessageBoxButton.OK, MessageBoxImage.Error);

    public static void Info(Window owner, string message)
        => MessageBox.Show(owner, message, Title, MessageBoxButton.OK, MessageBoxImage.Information);

    public static void Warn(Window owner, string message)
        => MessageBox.Show(owner, message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);

    public static bool Confirm(Window owner, string message)
        => MessageBox.Show(owner, message, Title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

    public static bool IsPro => LicenseManager.IsPro;

    /// <summary>
    /// Returns the suffix only for a premium feature while Pro is inactive. The leading spaces
    /// separate it from the combo label.
    /// </summary>
    public static string ProTag(bool proFeature) => proFeature && !IsPro ? "   (Pro)" : "";

    /// <summary>Shows the "upgrade" message and returns false if Pro is not active.</summary>
    public static bool RequirePro(Window owner, string feature)
    {
        if (IsPro)
            return true;
        MessageBox.Show(owner,
            $"{feature} is a VaultGuard Pro feature.\n\nYou are using the Free edition. To unlock it, open the 'License' tab in the main window and activate the Pro license key you received from Fenrezo IT Hub Pvt Ltd.",
            "Fenrezo VaultGuard – Pro feature", MessageBoxButton.OK, MessageBoxImage.Information);
        return false;
    }

    /// <summary>
    /// The fallback is returned unclamped, while a parsed value is clamped. Example: ParseInt("-5",
    /// 0, 0, 65535) gives 0 and "99999" gives 65535. Parsing uses the current culture.
    /// </summary>
    public static int ParseInt(string text, int fallback, int min = int.MinValue, int max = int.MaxValue)
        => int.TryParse(text.Trim(), out var v) ? Math.Clamp(v, min, max) : fallback;

    public static double ParseDouble(string text, double fallback)
        => double.TryParse(text.Trim(), out var v) ? v : fallback;

    /// <summary>
    /// Accepts only times within one day, from zero inclusive up to 24 hours exclusive. "1.00:00"
    /// parses as a full day and is rejected, and negative values fail too.
    /// </summary>
    public static bool TryParseTime(string text, out TimeSpan t)
        => TimeSpan.TryParse(text.Trim(), out t) && t >= TimeSpan.Zero && t < TimeSpan.FromDays(1);
}

/// <summary>Labelled item for ComboBox.</summary>
internal sealed record Choice<T>(string Label, T Value)
{
    /// <summary>
    /// The ComboBox displays ToString, so the label, including any Pro suffix, is the text the user
    /// sees.
    /// </summary>
    public override string ToString() => Label;
}
