/*
 * Every member re-reads IsArabic each time it is accessed, so nothing is cached. Switching
 * CurrentUICulture on the calling thread changes which language the next string comes back in.
 */
using System.Globalization;

namespace Dalvidex.PcClient.Shared;

/// <summary>
/// Every installer dialog string, in English and Arabic. The variant is
/// picked from the current thread's UI culture.
/// </summary>
public static class SetupText
{
    /// <summary>
    /// Only the two-letter ISO code is compared, so any Arabic regional culture (ar-SA, ar-EG) gets
    /// Arabic. Every other culture, including the invariant one, gets English.
    /// </summary>
    public static bool IsArabic => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ar";

    public static string UninstallTitle => IsArabic ? "إزالة تطبيق وقتك" : "Remove BelmeRa";
    public static string UninstallPrompt => IsArabic
        ? "أدخل كلمة المرور الرئيسية لإزالة تطبيق وقتك من هذا الجهاز."
        : "Enter the master password to remove BelmeRa from this PC.";
    public static string WrongPassword => IsArabic ? "كلمة المرور غير صحيحة." : "Wrong password.";
    public static string Installed(string version) => IsArabic
        ? $"تم تثبيت تطبيق وقتك للكمبيوتر {version}."
        : $"BelmeRa {version} installed.";
    public static string Removed => IsArabic ? "تمت إزالة تطبيق وقتك من هذا الجهاز." : "BelmeRa has been removed.";
    /// <summary>
    /// The reason follows two newlines, which leaves a blank line between the heading and the
    /// detail.
    /// </summary>
    public static string Failed(string reason) => IsArabic
        ? $"تعذّر إكمال العملية:\n\n{reason}"
        : $"Setup failed:\n\n{reason}";
    public static string AlreadyRunning => IsArabic
        ? "برنامج تثبيت تطبيق وقتك مفتوح بالفعل. أغلق نافذته أولاً ثم حاول مرة أخرى."
        : "BelmeRa setup is already open. Close its window first, then try again.";
    public static string PasswordNotConfirmed => IsArabic
        ? "لم يتم تأكيد كلمة المرور الرئيسية، لذلك لم تتم إزالة تطبيق وقتك."
        : "The master password was not confirmed, so BelmeRa was not removed.";
    /// <summary>
    /// In both languages, Yes means keeping the device ID and No means removing everything.
    /// </summary>
    public static string KeepDeviceQuestion => IsArabic
        ? "هل تريد الاحتفاظ بمعرّف هذا الجهاز؟\n\nنعم: عند إعادة التثبيت يعود الجهاز بنفس المعرّف ويتصل بنظام الكاشير تلقائياً.\nلا: يُحذف كل شيء، وعند إعادة التثبيت يأخذ الجهاز معرّفاً جديداً ويجب ربطه من جديد من شاشة الأجهزة."
        : "Keep this PC's device ID?\n\nYes: a reinstall comes back as the same PC and the POS reconnects to it automatically.\nNo: remove everything. A reinstall gets a new device ID and must be paired again from the Devices screen.";
    /// <summary>
    /// YOUR_PASSWORD is literal text that the user must replace with the real master password.
    /// </summary>
    public static string PasswordPromptUnavailable => IsArabic
        ? "تطبيق وقتك محمي بكلمة المرور الرئيسية.\n\nتعذّر عرض نافذة كلمة المرور. شغّل ملف التثبيت بهذا الأمر:\n    BelmeRaSetup.exe --uninstall --password=YOUR_PASSWORD"
        : "BelmeRa is protected by the master password.\n\nThe prompt could not be shown. Re-run setup with:\n    BelmeRaSetup.exe --uninstall --password=YOUR_PASSWORD";
}
