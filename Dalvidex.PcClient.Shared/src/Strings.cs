/*
 * Supplies the client's user-facing text in English or Arabic, choosing the language on each
 * access by reading LanguagePref.Current, so text fetched after a language change comes out in the
 * new language. LanguagePref holds that choice in memory after its first read of a small file
 * under DeviceIdentity.ConfigDirectory. It accepts only "ar" or "en" and treats anything else,
 * including a read error, as English. Set writes the new value through a temporary file and a
 * rename, and Invalidate clears the cached value so the next read goes back to the file. A few
 * helpers format amounts, gigabytes and Arabic counted minute forms, taking currency names from a
 * UsbPolicyDto.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalvidex.PcClient.Shared;

/// <summary>User-facing lines for both halves of the client, in one language at a
/// time. Tray and popup come from the same file, so a pair can never end up
/// half-translated and disagreeing about which language a PC is running in.</summary>
public static class Strings
{
    /// <summary>
    /// Evaluated on every access of every string below, but LanguagePref caches after the first
    /// read, so only the first call touches the disk. Any stored value other than "ar" gives
    /// English.
    /// </summary>
    public static bool IsArabic => LanguagePref.Current == "ar";
    /// <summary>
    /// Right-to-left layout is tied directly to Arabic, the only non-English value LanguagePref
    /// accepts.
    /// </summary>
    public static bool IsRtl => IsArabic;

    /// <summary>
    /// Each property builds its text when read, so a label set once keeps its old language until
    /// the UI reads the property again after LanguagePref.Set.
    /// </summary>
    public static string AskCashierToStart => IsArabic ? "يرجى مراجعة الكاشير لبدء الوقت" : "ASK CASHIER TO START";
    public static string AdminOverrideTitle => IsArabic ? "فتح بكلمة المرور الرئيسية" : "Admin override";
    public static string AdminOverridePrompt => IsArabic
        ? "أدخل كلمة المرور الرئيسية لفتح هذا الجهاز."
        : "Enter the master password to unlock this PC.";
    public static string Unlock => IsArabic ? "فتح" : "Unlock";
    public static string Cancel => IsArabic ? "إلغاء" : "Cancel";
    public static string Locked => IsArabic ? "مقفل" : "LOCK";
    public static string Copied => IsArabic ? "تم النسخ" : "Copied!";
    public static string ClickToCopy => IsArabic ? "اضغط للنسخ" : "Click to copy";
    public static string CopyDeviceId => IsArabic ? "نسخ معرّف الجهاز" : "Copy device ID";
    public static string AdminOverrideMenu => IsArabic ? "فتح بكلمة المرور الرئيسية..." : "Admin override...";
    /// <summary>
    /// The version string is appended exactly as passed, with no formatting or trimming.
    /// </summary>
    public static string ClientVersion(string version) => IsArabic ? "الإصدار " + version : "Version " + version;
    public static string RunSetupMenu => IsArabic ? "إعادة الإعداد..." : "Run setup again...";
    public static string SetupNotOpened => IsArabic ? "تعذّر فتح الإعداد." : "Setup could not be opened.";
    public static string NoDeviceId => IsArabic ? "(لا يوجد معرّف)" : "(no device id)";
    public static string Unlocked => IsArabic ? "تم الفتح." : "Unlocked.";
    public static string WrongPassword => IsArabic ? "كلمة المرور غير صحيحة." : "Wrong password.";

    public static string AskCashierToExtend =>
        IsArabic ? "يرجى مراجعة الكاشير لتمديد الوقت" : "ASK THE CASHIER TO EXTEND";
    public static string DeviceIdentification => IsArabic ? "تعريف الجهاز" : "DEVICE IDENTIFICATION";
    public static string ThisIsTheDevice => IsArabic ? "هذا هو الجهاز" : "THIS IS THE PC";
    public static string EnterPassword => IsArabic
        ? "يرجى إدخال كلمة المرور الرئيسية."
        : "Enter the master password.";
    public static string NoPasswordSet => IsArabic
        ? "لا توجد كلمة مرور رئيسية لهذا الجهاز. يتم ضبطها من برنامج الكاشير."
        : "No master password is set for this PC. Set it from the POS.";
    public static string NoResponse => IsArabic ? "لا يوجد رد من الخدمة." : "No response from the service.";
    public static string Failed => IsArabic ? "فشل" : "Failed";

    // POWER
    public static string SleepPc => IsArabic ? "سكون" : "Sleep";
    public static string ShutDownPc => IsArabic ? "إيقاف التشغيل" : "Shut down";
    public static string ClickAgainToShutDown => IsArabic ? "اضغط مرة أخرى لإيقاف التشغيل" : "Click again to shut down";
    public static string ShuttingDown => IsArabic ? "جارٍ إيقاف التشغيل..." : "Shutting down...";
    public static string SleepBlockedByBill =>
        IsArabic ? "لا يمكن السكون والفاتورة مفتوحة" : "Can't sleep while a bill is open";
    public static string GoingToSleep => IsArabic ? "جارٍ الدخول في وضع السكون..." : "Going to sleep...";
    public static string RestartPc => IsArabic ? "إعادة التشغيل" : "Restart";
    public static string ClickAgainToRestart => IsArabic ? "اضغط مرة أخرى لإعادة التشغيل" : "Click again to restart";
    public static string Restarting => IsArabic ? "جارٍ إعادة التشغيل..." : "Restarting...";

    // HUD
    public static string HudLogout => IsArabic ? "خروج" : "Log out";
    public static string HudLogoutConfirm => IsArabic ? "تأكيد الخروج؟" : "Log out?";
    public static string HudLogoutPrompt => IsArabic ? "سيتم قفل هذا الجهاز." : "This PC will be locked.";

    // CUSTOMER
    public static string CustomerRegistered => IsArabic ? "عميل مسجّل" : "Registered customer";
    public static string CustomerCardPhone => IsArabic ? "الهاتف" : "Phone";
    public static string CustomerCardEmail => IsArabic ? "البريد الإلكتروني" : "Email";
    public static string CustomerCardBalance => IsArabic ? "رصيد المحفظة" : "Wallet balance";
    public static string CustomerCardSpent => IsArabic ? "المستخدم في هذه الجلسة" : "Used this session";
    public static string CustomerCardLeft => IsArabic ? "المبلغ المتبقي" : "Money remaining";
    public static string CustomerCardTimeLeft => IsArabic ? "الوقت المتبقي" : "Time remaining";
    public static string CustomerCardMembership => IsArabic ? "الاشتراك" : "Membership";
    public static string CustomerCardMembershipEnds => IsArabic ? "ينتهي الاشتراك" : "Membership ends";
    public static string CustomerCardFreeHours => IsArabic ? "الساعات المجانية" : "Free hours";
    public static string CustomerCardVisits => IsArabic ? "عدد الزيارات" : "Visits";
    public static string CustomerCardTotalSpent => IsArabic ? "إجمالي المدفوع" : "Total spent";

    // CUSTOMER LOGIN
    public static string CustomerLoginTitle => IsArabic ? "دخول العملاء" : "Customer login";
    public static string CustomerLoginPrompt => IsArabic
        ? "سجّل الدخول لتبدأ اللعب من رصيدك."
        : "Log in to play from your balance.";
    public static string CustomerPhone => IsArabic ? "رقم الهاتف" : "Phone number";
    public static string CustomerPassword => IsArabic ? "كلمة المرور" : "Password";
    public static string CustomerLogin => IsArabic ? "دخول" : "Log in";
    public static string CustomerLoginChecking => IsArabic ? "جارٍ التحقق..." : "Checking...";
    public static string CustomerLoginMissing => IsArabic
        ? "يرجى إدخال رقم الهاتف وكلمة المرور."
        : "Enter your phone number and password.";
    public static string CustomerLoginWrong => IsArabic
        ? "رقم الهاتف أو كلمة المرور غير صحيحة."
        : "Wrong phone number or password.";
    /// <summary>
    /// The five-minute wait is fixed in the text itself and is not derived from any value in this
    /// code.
    /// </summary>
    public static string CustomerLoginLockedOut => IsArabic
        ? "محاولات كثيرة. حاول مرة أخرى بعد 5 دقائق."
        : "Too many tries. Try again in 5 minutes.";
    public static string CustomerLoginNoShift => IsArabic
        ? "لا توجد وردية مفتوحة. يرجى مراجعة الكاشير."
        : "No shift is open. Please ask the cashier.";
    public static string CustomerLoginBusy => IsArabic
        ? "هذا الجهاز مشغول. يرجى مراجعة الكاشير."
        : "This PC is in use. Please ask the cashier.";
    public static string CustomerLoginNoBalance => IsArabic
        ? "رصيدك لا يكفي. يرجى الشحن من الكاشير."
        : "Your balance is too low. Top up at the cashier.";
    public static string CustomerLoginNoPrice => IsArabic
        ? "لا يوجد سعر لهذا الجهاز. يرجى مراجعة الكاشير."
        : "This PC has no price set. Please ask the cashier.";
    public static string CustomerLoginNoCashier => IsArabic
        ? "تعذّر الوصول إلى الكاشير. حاول مرة أخرى."
        : "Could not reach the cashier. Try again.";
    public static string CustomerSessionEnding => IsArabic ? "جارٍ إنهاء الجلسة" : "ENDING YOUR SESSION";
    /// <summary>
    /// The name is appended as given; only the fixed English word is upper case, the name is not
    /// upper-cased.
    /// </summary>
    public static string CustomerWelcome(string name) => IsArabic ? "أهلًا " + name : "WELCOME, " + name;

    /// <summary>
    /// No culture is passed, so the decimal separator follows the current thread culture, unlike
    /// Money below. "0.##" drops trailing zeros and rounds to two places: 3 gives "3", 12.5 gives
    /// "12.5", 12.456 gives "12.46".
    /// </summary>
    public static string CustomerMoney(double amount, string currencyEn, string currencyAr) =>
        $"{amount:0.##} {(IsArabic ? currencyAr : currencyEn)}";

    /// <summary>
    /// The balance arrives already formatted, for example from CustomerMoney, and the minutes go
    /// through Minutes so Arabic gets its singular, dual and plural forms.
    /// </summary>
    public static string CustomerWelcomeDetails(string balance, int minutes) => IsArabic
        ? $"أنت عميل مسجّل. رصيدك {balance}، والوقت المتبقي {Minutes(minutes)}."
        : $"You are a registered customer. Your balance is {balance}, with {Minutes(minutes)} remaining.";

    // SELF-SERVE
    public static string HudOrder => IsArabic ? "اطلب" : "Order";
    public static string HudBill => IsArabic ? "حسابي" : "My bill";
    public static string HudMoreTime => IsArabic ? "وقت إضافي" : "More time";
    public static string SendOrder => IsArabic ? "إرسال الطلب" : "Send order";
    public static string OrderSentTitle => IsArabic ? "تم إرسال الطلب" : "ORDER SENT";
    public static string OrderSentSub => IsArabic ? "بانتظار موافقة الكاشير" : "Waiting for the cashier to approve it";
    public static string OrderAccepted => IsArabic ? "تم قبول طلبك" : "ORDER ACCEPTED";
    public static string OrderAcceptedSub =>
        IsArabic ? "تمت إضافته إلى حسابك وسيصلك قريباً" : "Added to your bill — it's on the way";
    public static string OrderRejected => IsArabic ? "لم يتم قبول الطلب" : "ORDER DECLINED";
    public static string OrderRejectedSub => IsArabic ? "يرجى مراجعة الكاشير" : "Please ask the cashier";
    public static string OrderFailed => IsArabic ? "تعذر إرسال الطلب" : "Couldn't send the order";
    public static string TimeRequestSent => IsArabic ? "تم إرسال طلب الوقت" : "TIME REQUEST SENT";
    public static string TimeAddFailed =>
        IsArabic ? "تعذرت إضافة الوقت، يرجى مراجعة الكاشير" : "Couldn't add time — please ask the cashier";
    public static string RequestMoreTime => IsArabic ? "طلب وقت إضافي" : "Request more time";
    public static string NoActiveBill => IsArabic ? "لا توجد جلسة نشطة" : "No active session";
    public static string MenuEmpty => IsArabic ? "القائمة غير متوفرة حالياً" : "The menu is not available right now";
    public static string Total => IsArabic ? "الإجمالي" : "Total";
    public static string TimeCharge => IsArabic ? "تكلفة الوقت" : "Time";
    public static string Discount => IsArabic ? "الخصم" : "Discount";
    public static string Close => IsArabic ? "إغلاق" : "Close";
    public static string TooManyPending =>
        IsArabic ? "يوجد طلب قيد الانتظار بالفعل" : "A request is already waiting";

    // PORTABLE STORAGE
    public static string UsbConnected => IsArabic ? "تم توصيل جهاز تخزين" : "USB STORAGE CONNECTED";
    public static string PhoneConnected => IsArabic ? "تم توصيل هاتف" : "PHONE CONNECTED";
    public static string TetheringConnected => IsArabic ? "تم توصيل إنترنت الهاتف" : "PHONE INTERNET CONNECTED";
    public static string UsbBlocked => IsArabic
        ? "وحدات التخزين USB غير مسموحة على هذا الجهاز"
        : "USB storage is blocked on this PC";
    public static string PhoneFilesBlocked => IsArabic
        ? "الشحن فقط — نقل الملفات غير مسموح على هذا الجهاز"
        : "Charging only — file transfer is off on this PC";
    public static string TetheringBlocked => IsArabic
        ? "مشاركة إنترنت الهاتف غير مسموحة على هذا الجهاز"
        : "Phone internet sharing is blocked on this PC";
    public static string UsbReadOnly => IsArabic
        ? "يمكنك فتح الملفات فقط — النسخ إلى هذا الجهاز غير مسموح"
        : "Read only — copying to this device is off";

    /// <summary>
    /// The currency name is taken as-is from the policy and may be empty if the policy carried
    /// none.
    /// </summary>
    private static string Currency(UsbPolicyDto policy) => IsArabic ? policy.CurrencyAr : policy.CurrencyEn;

    /// <summary>
    /// Whole amounts print with no decimals and others with exactly two, always with a dot because
    /// of the invariant culture: 5 gives "5", 2.5 gives "2.50".
    /// </summary>
    private static string Money(double amount) =>
        amount.ToString(amount % 1 == 0 ? "0" : "0.00", CultureInfo.InvariantCulture);

    /// <summary>The rate, shown to the customer up front — never discovered on their bill.</summary>
    public static string UsbPrice(UsbPolicyDto policy) => IsArabic
        ? $"نسخ البيانات بسعر {Money(policy.PricePerGb)} {Currency(policy)} لكل جيجابايت"
        : $"Copying data costs {Money(policy.PricePerGb)} {Currency(policy)} per GB";

    /// <summary>
    /// Builds the live meter line from gigabytes and cost that the caller has already computed; no
    /// billing arithmetic happens here.
    /// </summary>
    public static string UsbMeter(double gigabytes, double cost, UsbPolicyDto policy)
    {
        // Gigabytes always show two decimals in invariant culture: 1.3 GB costing 6.5 gives "USB
        // 1.30 GB · 6.50" followed by the currency.
        string amount = gigabytes.ToString("0.00", CultureInfo.InvariantCulture);
        return IsArabic
            ? $"USB {amount} جيجا · {Money(cost)} {Currency(policy)}"
            : $"USB {amount} GB · {Money(cost)} {Currency(policy)}";
    }

    /// <summary>
    /// The Arabic branch picks a form by count: 1 and 2 have their own phrases, 3 through 10 share
    /// one form, and everything else, including 0, 11 and up and negatives, uses the last form.
    /// English makes only 1 singular, so 0 reads "0 MINUTES LEFT".
    /// </summary>
    public static string MinutesLeft(int minutes) => IsArabic
        ? minutes switch { 1 => "الوقت المتبقي: دقيقة واحدة", 2 => "الوقت المتبقي: دقيقتان", _ when minutes is >= 3 and <= 10 => $"الوقت المتبقي: {minutes} دقائق", _ => $"الوقت المتبقي: {minutes} دقيقة" }
        : minutes == 1 ? "1 MINUTE LEFT" : $"{minutes} MINUTES LEFT";

    // Same Arabic dual/plural forms as MinutesLeft, minus the "left" phrasing,
    // for the customer self-serve screens.
    public static string Minutes(int minutes) => IsArabic
        ? minutes switch { 1 => "دقيقة واحدة", 2 => "دقيقتان", _ when minutes is >= 3 and <= 10 => $"{minutes} دقائق", _ => $"{minutes} دقيقة" }
        : minutes == 1 ? "1 minute" : $"{minutes} minutes";

    /// <summary>
    /// English upper-cases the output of Minutes, so 5 gives "5 MINUTES ADDED". Arabic keeps that
    /// output unchanged after its prefix.
    /// </summary>
    public static string TimeAdded(int minutes) => IsArabic
        ? "تمت إضافة " + Minutes(minutes)
        : Minutes(minutes).ToUpperInvariant() + " ADDED";
}

/// <summary>The PC's display language, kept in a small file in the client's config directory.</summary>
public static class LanguagePref
{
    /// <summary>
    /// Besides being the fallback, "en" is one of the only two values Current and Set accept, the
    /// other being "ar".
    /// </summary>
    public const string Default = "en";

    /// <summary>
    /// Null until the first read or Set; once filled, Current returns it without looking at the
    /// file again until Invalidate clears it.
    /// </summary>
    private static string? _cached;

    public static string Current
    {
        get
        {
            if (_cached is not null)
            {
                return _cached;
            }

            // Any I/O failure while checking or reading the file falls through to the default
            // below instead of surfacing to the caller.
            try
            {
                if (File.Exists(PrefPath))
                {
                    // Trimming and lowercasing let a file holding "AR" plus a newline still count
                    // as Arabic.
                    string stored = File.ReadAllText(PrefPath).Trim().ToLowerInvariant();
                    // Anything other than the two known codes, such as an empty file or an unknown
                    // code, is ignored and the default is used.
                    if (stored is "ar" or Default)
                    {
                        return _cached = stored;
                    }
                }
            }
            catch
            {
            }

            // The default is cached too, so a missing or unreadable file is not retried on every
            // string until Invalidate is called.
            return _cached = Default;
        }
    }

    /// <summary>Returns false when the language is unchanged, so the caller can
    /// skip rebuilding the menu.</summary>
    public static bool Set(string language)
    {
        // Null is treated as an empty string, which then fails the check below and returns false.
        string normalized = (language ?? "").Trim().ToLowerInvariant();
        // An unsupported code is rejected before anything is cached or written, so Current never
        // holds a value outside "ar" and "en".
        if (normalized is not ("ar" or Default))
        {
            return false;
        }

        // Comparing against Current may read the file first if nothing is cached yet, so an
        // unchanged language returns false without writing.
        if (normalized == Current)
        {
            return false;
        }

        // The cache is updated before the write, so the new language takes effect in memory even
        // if saving it to disk fails below.
        _cached = normalized;
        try
        {
            // Creates the config directory if it is missing, because the write below fails when
            // the directory does not exist.
            Directory.CreateDirectory(DeviceIdentity.ConfigDirectory);
            // Writing to a side file and then moving it over the real one means a reader of
            // PrefPath sees either the old value or the whole new one.
            string temporary = PrefPath + ".tmp";
            File.WriteAllText(temporary, normalized);
            File.Move(temporary, PrefPath, overwrite: true);
        }
        catch
        {
        }

        // Returns true whenever the language changed in memory, whether or not the file write
        // succeeded.
        return true;
    }

    /// <summary>Drop the cached value so the next read hits the disk.</summary>
    public static void Invalidate() => _cached = null;

    /// <summary>
    /// PrefPath is initialised when the class is first used, so DeviceIdentity.ConfigDirectory has to
    /// be usable by then.
    /// </summary>
    private static readonly string PrefPath = Path.Combine(DeviceIdentity.ConfigDirectory, "language.txt");
}
