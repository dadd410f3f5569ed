/*
 * Supplies the text the setup wizard shows, in Arabic or English, chosen by the Arabic flag. Every
 * other member is a computed property or method that reads the flag each time it is called, so
 * nothing is cached and switching the flag changes every later read at once. Methods with
 * parameters insert their arguments into the text exactly as given, and Describe turns an
 * AddressProblem into a message.
 */
using Dalvidex.PcClient.Shared;

namespace Dalvidex.PcClient.SetupWizard;

/// <summary>
/// The strings the wizard itself shows, in Arabic or English.
/// </summary>
public static class SetupStrings
{
    /// <summary>
    /// The default comes from SetupText.IsArabic once, when the class is first used. After that
    /// only this setter changes the language. For example, after setting it to false, Next returns
    /// "Next" on its next read.
    /// </summary>
    public static bool Arabic { get; set; } = SetupText.IsArabic;

    public static string AppTitle => Arabic ? "تطبيق وقتك للكمبيوتر" : "BelmeRa";
    /// <summary>
    /// The version is joined into the text as given, so the caller decides its format. A null
    /// version leaves the text ending after "version ".
    /// </summary>
    public static string Installed(string version) =>
        Arabic ? "تم التثبيت · الإصدار " + version : "Installed · version " + version;
    /// <summary>
    /// Names the language that is not currently shown: "English" while Arabic is on, the Arabic
    /// word for Arabic otherwise.
    /// </summary>
    public static string OtherLanguage => Arabic ? "English" : "العربية";

    /// <summary>
    /// Neither number is checked, so the caller must keep step within 1..total. For example,
    /// StepOf(2, 3) in English gives "Step 2 of 3".
    /// </summary>
    public static string StepOf(int step, int total) =>
        Arabic ? $"الخطوة {step} من {total}" : $"Step {step} of {total}";

    // ── master password gate ──
    public static string GateTitle       => Arabic ? "كلمة المرور الرئيسية" : "Master password";
    public static string GateIntro       => Arabic ? "هذا الجهاز محمي. أدخل كلمة المرور الرئيسية لتغيير إعداداته."
                                                   : "This PC is protected. Enter the master password to change its setup.";
    public static string WrongPassword   => Arabic ? "كلمة المرور غير صحيحة." : "Wrong password.";
    public static string Continue        => Arabic ? "متابعة" : "Continue";
    public static string Next            => Arabic ? "التالي" : "Next";
    public static string SaveAndContinue => Arabic ? "حفظ ومتابعة" : "Save and continue";
    public static string Back            => Arabic ? "رجوع" : "Back";
    public static string Finish          => Arabic ? "إنهاء" : "Finish";
    public static string TryAgain        => Arabic ? "إعادة المحاولة" : "Try again";

    // ── network page ──
    public static string NetworkTitle  => Arabic ? "عنوان الشبكة" : "Network address";
    /// <summary>
    /// The English text is built from two literals joined together. The space at the end of the
    /// first one separates the sentences.
    /// </summary>
    public static string NetworkIntro  => Arabic
        ? "يصل برنامج الكاشير إلى هذا الجهاز عن طريق عنوانه على الشبكة. ثبّت العنوان حتى يبقى الجهاز متصلاً بعد إعادة تشغيل الراوتر."
        : "The cashier app reaches this PC through its network address. " +
          "Give it a fixed one so the PC stays connected after the router restarts.";
    public static string Connection    => Arabic ? "الاتصال" : "Connection";
    public static string CurrentAddress => Arabic ? "العنوان الحالي" : "Current address";

    /// <summary>
    /// These two short labels name the two addressing modes. FixedTitle and FixedHint below
    /// describe only the fixed one.
    /// </summary>
    public static string Fixed     => Arabic ? "ثابت" : "Fixed";
    public static string Automatic => Arabic ? "تلقائي" : "Automatic";

    public static string FixedTitle => Arabic ? "عنوان ثابت" : "Fixed address";
    public static string FixedHint  => Arabic
        ? "يحتفظ هذا الجهاز بالعنوان نفسه دائماً، فيجده برنامج الكاشير في كل مرة."
        : "This PC keeps the same address every time, so the cashier app always finds it.";
    public static string IpAddress => Arabic ? "عنوان IP" : "IP address";

    public static string FindingFreeAddress =>
        Arabic ? "جارٍ البحث عن عنوان غير مستخدم في نهاية النطاق…"
               : "Looking for a free address at the end of the range…";

    /// <summary>
    /// The current address is added at the end of the note. Only the caller decides whether the
    /// suggested and current addresses differ.
    /// </summary>
    public static string SuggestedNote(string current) => Arabic
        ? "عنوان مقترح غير مستخدم في نهاية النطاق، حيث يقلّ احتمال أن يعطيه الراوتر لجهاز آخر. يستخدم هذا الجهاز الآن " + current + "."
        : "Suggested: a free address at the end of the range, where the router is " +
          "least likely to give it to another device. This PC uses " + current + " right now.";

    public static string CurrentAddressNote => Arabic
        ? "هذا هو العنوان الذي يستخدمه الجهاز الآن. يمكنك إبقاؤه أو كتابة عنوان آخر غير مستخدم."
        : "This is the address this PC is using now. Keep it, or type another free address.";

    public static string AlreadyFixedNote => Arabic
        ? "هذا هو العنوان الثابت الذي يستخدمه الجهاز بالفعل."
        : "This is the fixed address this PC already uses.";

    public static string ShowAdvanced => Arabic ? "إعدادات متقدمة" : "Advanced settings";
    public static string HideAdvanced => Arabic ? "إخفاء الإعدادات المتقدمة" : "Hide advanced settings";

    public static string SubnetMask     => Arabic ? "قناع الشبكة" : "Subnet mask";
    public static string Gateway        => Arabic ? "البوابة (الراوتر)" : "Gateway (router)";
    public static string PrimaryDns     => Arabic ? "خادم DNS" : "DNS server";
    public static string SecondaryDns   => Arabic ? "خادم DNS ثانٍ (اختياري)" : "Second DNS (optional)";

    /// <summary>
    /// Pinning the address on the PC does not stop the router from leasing the same address to
    /// another device. A reservation on the router covers that case.
    /// </summary>
    public static string ReservationTip => Arabic
        ? "لضمان تام، احجز هذا العنوان لهذا الجهاز من إعدادات الراوتر أيضاً."
        : "For full certainty, also reserve this address for this PC in the router settings.";

    public static string NoNetworkTitle => Arabic ? "لم يتم العثور على اتصال بالشبكة"
                                                  : "No network connection found";
    public static string NoNetworkHint  => Arabic
        ? "وصّل كابل الشبكة أو اتصل بالواي فاي ثم أعد المحاولة. يحتاج الإعداد إلى اتصال بالشبكة لتثبيت عنوان هذا الجهاز."
        : "Plug in the network cable or connect to Wi-Fi, then try again. " +
          "Setup needs a network connection to fix this PC's address.";

    /// <summary>
    /// This text fits the in-use check that runs before anything is written.
    /// </summary>
    public static string Checking => Arabic ? "جارٍ التأكد من أن العنوان غير مستخدم…"
                                            : "Making sure no other device uses this address…";
    /// <summary>
    /// The network may drop because netsh rewrites the adapter's address while this message is
    /// shown.
    /// </summary>
    public static string Saving   => Arabic ? "جارٍ الحفظ… قد ينقطع الاتصال بالشبكة لبضع ثوانٍ."
                                            : "Saving… the network may drop for a few seconds.";

    /// <summary>
    /// The rejected address is inserted twice in the same position, once for each language, so both
    /// sentences name it.
    /// </summary>
    public static string AddressInUse(string address) => Arabic
        ? "يوجد جهاز آخر يستخدم العنوان " + address + ". اختر عنواناً مختلفاً."
        : "Another device is already using " + address + ". Choose a different address.";

    /// <summary>
    /// This fits the case where the new settings failed but the earlier ones were written back and
    /// confirmed, which NetworkConfigurator reports as RestoredPrevious.
    /// </summary>
    public static string SettingsDidNotWork => Arabic
        ? "لم تعمل الشبكة بهذه الإعدادات، لذلك تمت استعادة الإعدادات السابقة."
        : "The network didn't work with these settings, so the previous ones were restored.";

    /// <summary>
    /// This fits RestoreFailed: the PC may be left on neither the old nor the new settings, so the
    /// user is sent to the Windows network settings.
    /// </summary>
    public static string RestoreFailed => Arabic
        ? "تعذّر حفظ الإعدادات ولم نتمكن من استعادة الإعدادات السابقة بالكامل. راجع إعدادات الشبكة لهذا الجهاز من ويندوز."
        : "The settings could not be saved, and the previous ones could not be fully " +
          "restored. Check this PC's network settings in Windows.";

    public static string Describe(AddressProblem problem, string gateway) => problem switch
    {
        AddressProblem.InvalidAddress  => Arabic ? "أدخل عنوان IP صحيحاً، مثل 192.168.1.50."
                                                 : "Enter a valid IP address, like 192.168.1.50.",
        AddressProblem.InvalidMask     => Arabic ? "قناع الشبكة غير صحيح." : "The subnet mask is not valid.",
        AddressProblem.InvalidGateway  => Arabic ? "عنوان البوابة غير صحيح." : "The gateway is not a valid address.",
        AddressProblem.InvalidDns      => Arabic ? "عنوان خادم DNS غير صحيح." : "The DNS server is not a valid address.",
        AddressProblem.OutsideNetwork  => Arabic ? "هذا العنوان ليس على نفس شبكة الراوتر (" + gateway + ")."
                                                 : "This address is not on the same network as the router (" + gateway + ").",
        AddressProblem.ReservedAddress => Arabic ? "لا يمكن استخدام هذا العنوان لجهاز. اختر عنواناً آخر."
                                                 : "This address can't be used by a device. Choose another one.",
        AddressProblem.SameAsGateway   => Arabic ? "هذا عنوان الراوتر نفسه. اختر عنواناً آخر."
                                                 : "This is the router's own address. Choose another one.",
        _ => ""
    };

    // ── done page ──
    public static string DoneTitle => Arabic ? "هذا الجهاز جاهز" : "This PC is ready";
    /// <summary>
    /// These labels head the values shown on the done page.
    /// </summary>
    public static string DeviceId  => Arabic ? "معرّف الجهاز" : "Device ID";
    public static string PcName    => Arabic ? "اسم الجهاز" : "PC name";
    public static string Address   => Arabic ? "العنوان" : "Address";

    public static string NextStepsTitle => Arabic ? "الآن أضِف الجهاز من جهاز الكاشير"
                                                  : "Now add it from the cashier PC";
    /// <summary>
    /// The four Step strings are meant to be read in this order and carry no numbers of their own.
    /// A SetupStep record can pair each one with its number.
    /// </summary>
    public static string StepOpenDevices    => Arabic ? "افتح وقتك بحساب المدير وانتقل إلى «الأجهزة»."
                                                      : "Open Dalvidex as a manager and go to Devices.";
    public static string StepChooseGamingPc => Arabic ? "أضِف جهازاً أو عدّل جهازاً موجوداً واختر «جهاز كمبيوتر»."
                                                      : "Add a device or edit an existing one, and choose “Gaming PC”.";
    public static string StepFindOnNetwork  => Arabic ? "اضغط «ابحث عن الأجهزة على الشبكة» واختر هذا الجهاز."
                                                      : "Press “Find PCs on the network” and pick this PC.";
    public static string StepMasterPassword => Arabic ? "اضبط «كلمة المرور الرئيسية» من هناك، حتى تتمكن من فتح هذا الجهاز من شاشته."
                                                      : "Set the “Master password” there, so you can unlock this PC from its own screen.";

    /// <summary>
    /// This replaces the steps above when the PC needs no linking.
    /// </summary>
    public static string AlreadyLinked => Arabic ? "هذا الجهاز مرتبط ببرنامج الكاشير بالفعل."
                                                 : "This PC is already linked to the cashier app.";

    /// <summary>
    /// Both addresses are interpolated as given. The text asks the cashier side to pick the PC
    /// again, because the address saved there still holds the old address.
    /// </summary>
    public static string AddressChanged(string before, string after) => Arabic
        ? $"تغيّر العنوان من {before} إلى {after}. من جهاز الكاشير، عدّل هذا الجهاز في وقتك واختره مجدداً عن طريق «ابحث عن الأجهزة على الشبكة»."
        : $"The address changed from {before} to {after}. On the cashier PC, edit this device in Dalvidex " +
          "and pick it again with “Find PCs on the network”.";

    /// <summary>
    /// The Arabic path uses leftward arrows so that they point in the right-to-left reading
    /// direction, matching the rightward arrows in English.
    /// </summary>
    public static string ChangeLater => Arabic
        ? "لفتح هذه النافذة مرة أخرى: إعدادات ويندوز ← التطبيقات ← BelmeRa ← تعديل."
        : "To open this window again: Windows Settings → Apps → BelmeRa → Modify.";
}
