/*
 * Holds every piece of user-visible Arabic text in the program as public string constants, grouped
 * by screen: errors, menus and labels, updates, boot and login, sale, customers and settlement,
 * catalog, purchases, expenses, cash, reports, users, settings, sign-up and subscription, and
 * Excel import. Most entries are plain text. A few are composite-format templates with {0}, {1} or
 * {2} slots, which a caller fills before display. The one method, ExcelError, turns a
 * Core.ExcelErrorCode into the matching per-row sentence from the Excel block. Nothing here holds
 * state, and the class can be read from any thread.
 */
namespace Brimelor.App;

/// <summary>
/// User-visible Arabic text, and the mapping of Core error codes to
/// sentences a cashier can act on.
/// </summary>
public static class Strings
{
    // Errors — phrased as what happened, then what to do.
    public const string WrongCredentials = "اسم الدخول أو كلمة المرور غير صحيحة";
    /// <summary>
    /// Each value is const, so the compiler copies the literal into every assembly that reads it.
    /// After a string is edited here, code built in another assembly keeps showing the old text
    /// until that assembly is rebuilt as well.
    /// </summary>
    public const string UnexpectedError = "حدث خطأ غير متوقع، ولم يُحفظ شيء";
    /// <summary>
    /// The wait of a quarter hour is only wording. Nothing in this class enforces a lockout time,
    /// so the sentence has to be updated by hand if the real lockout period changes.
    /// </summary>
    public const string AccountLocked = "الحساب مقفل مؤقتًا بعد محاولات خاطئة؛ حاول بعد ربع ساعة";
    public const string SessionNotValid = "انتهت الجلسة؛ ادخل مرة أخرى";
    public const string PermissionDenied = "ليست لديك صلاحية لهذه العملية";
    public const string DatabaseBusy = "البرنامج مشغول بعملية أخرى؛ أعد المحاولة";
    /// <summary>
    /// DatabaseTooNew and MigrationFailed are separate conditions. The first asks the user to
    /// update the program, and the second says the file was left unchanged.
    /// </summary>
    public const string DatabaseTooNew = "ملف البيانات من نسخة أحدث من البرنامج؛ حدّث البرنامج";
    public const string MigrationFailed = "تعذّر تحديث ملف البيانات، ولم يتغير فيه شيء";
    public const string FileNotFound = "ملف البيانات أو ملف المفاتيح غير موجود";
    public const string InvalidData = "ملف البيانات تالف أو ليس من هذا البرنامج";
    public const string InsufficientStock = "الكمية المطلوبة أكبر من المتوفر";
    public const string DirhamRateMissing = "لم يُدخل سعر الدرهم بعد؛ أدخله أولًا";
    public const string InvoiceAlreadyVoided = "هذه الفاتورة ملغاة من قبل";
    public const string EntryAlreadyReversed = "هذا القيد عُكس من قبل";
    public const string PurchaseNotReversible = "لا يمكن عكس هذا الشراء لأن جزءًا منه بيع";
    public const string NotFound = "غير موجود";
    public const string InvalidNumber = "الرقم المكتوب غير صحيح";
    public const string NumberTooLarge = "الرقم أكبر من المسموح";
    public const string InvalidValue = "قيمة غير مقبولة؛ راجع الخانات";
    public const string OperationNotAllowed = "لا يمكن إتمام هذه العملية الآن";
    /// <summary>
    /// This is a composite-format template with two slots. {0} sits where the item name goes and
    /// {1} sits in parentheses where the available amount goes. If it is shown without formatting,
    /// the braces appear literally.
    /// </summary>
    public const string InsufficientStockWithName = "الكمية المطلوبة من {0} أكبر من المتوفر ({1})";
    public const string ActivationFailed = "فشل التفعيل؛ تحقق من اتصال الإنترنت وحاول مرة أخرى";
    public const string ActivationCodeRequired = "أدخل رمز التفعيل";
    public const string ActivationCodeInvalid = "رمز التفعيل غير صحيح؛ انسخه كاملًا كما وصلك وحاول مرة أخرى";
    public const string DeviceFingerprintLabel = "بصمة الجهاز — أرسلها إلى مزوّد البرنامج لإصدار رمز التفعيل";
    public const string CopyFingerprint = "نسخ البصمة";
    public const string FingerprintCopied = "نُسخت البصمة؛ الصقها حيث تريد";
    public const string FingerprintCopyFailed = "تعذّر النسخ؛ حدّد البصمة بالفأرة ثم انسخها";
    public const string LicenseExpired = "انتهت صلاحية هذا الترخيص؛ تواصل مع الدعم";
    public const string LicenseForOtherDevice = "هذا الترخيص لجهاز آخر؛ فعّل هذا الجهاز أولًا";
    public const string PasswordMismatch = "كلمتا المرور غير متطابقتين";
    /// <summary>
    /// The limits of 8 and 128 characters appear only inside this sentence. No length check lives
    /// in this class, so the numbers must be kept in step with whatever rule triggers the message.
    /// </summary>
    public const string ShopPasswordInvalid = "كلمة المرور يجب أن تكون بين 8 و128 حرفًا";
    public const string DatabaseFileExists = "يوجد ملف بيانات سابق في مجلد البرنامج؛ لا يُنشأ فوقه";
    public const string BrokenDatabase = "ملف البيانات ناقص أو تالف؛ لا يمكن فتحه";
    public const string RecoveryKeyRequired = "أدخل مفتاح الاسترداد";
    public const string RecoveryKeyConfirmed = "أكّد أنك حفظت مفتاح الاسترداد خارج المحل";

    // Users and passwords.
    public const string RoleManager = "مدير";
    public const string RoleSeller = "بائع";
    public const string UserActive = "نشط";
    public const string UserInactive = "معطل";
    public const string MenuSale = "البيع";
    public const string MenuInvoices = "الفواتير";
    public const string MenuCatalog = "الأصناف";
    public const string MenuPurchases = "المشتريات";
    public const string MenuExpenses = "المصروفات";
    public const string MenuCash = "الصندوق";
    public const string MenuReports = "التقارير";
    public const string MenuRate = "سعر الدرهم";
    public const string MenuUsers = "المستخدمون";
    public const string MenuAudit = "سجل التدقيق";
    public const string MenuPasswords = "كلمات المرور";
    public const string LabelAdd = "إضافة";
    public const string LabelSave = "حفظ";
    public const string LabelArchive = "أرشفة";
    public const string LabelSuggestPrice = "اقتراح السعر";
    public const string LabelApplySuggestion = "تطبيق الاقتراح";
    public const string LabelRecord = "تسجيل";
    public const string LabelReverse = "عكس";
    public const string LabelAddCategory = "إضافة فئة";
    public const string LabelRenameCategory = "إعادة تسمية";
    public const string LabelArchiveCategory = "أرشفة الفئة";
    public const string LabelShowPosition = "إظهار المتوقع";
    public const string LabelCount = "عدّ";
    public const string LabelDeposit = "إيداع";
    public const string LabelWithdraw = "سحب";
    public const string LabelReverseMovement = "عكس الحركة";
    public const string LabelVerify = "فحص السجل";
    public const string LabelChangePassword = "تغيير كلمة المرور";
    public const string LabelChangeShopPassword = "تغيير كلمة مرور المحل";
    public const string LabelCreateUser = "إنشاء مستخدم";
    public const string LabelDemote = "تخفيض الدور";
    public const string LabelDisable = "تعطيل";
    public const string LabelResetPassword = "إعادة تعيين كلمة المرور";
    public const string LabelRecordRate = "تسجيل السعر";
    public const string LabelRefresh = "تحديث";
    public const string CashDeposit = "إيداع";
    public const string CashWithdrawal = "سحب";
    public const string CashCountDone = "تم العدّ";
    public const string PurchaseDirham = "درهم";
    public const string PurchasePound = "جنيه";
    public const string SourceCashbox = "من الدرج";
    public const string SourceOutside = "خارج الدرج";
    public const string AuditIntact = "السجل سليم بعدد {0} سطر";
    public const string AuditTampered = "في السجل عبث عند السطر {0}";

    // Updates.
    public const string UpdateNoRelease = "لا توجد نسخة جديدة منشورة";
    public const string UpdateUpToDate = "البرنامج محدّث بآخر نسخة";
    public const string UpdateFailed = "تعذّر التحقق من التحديث الآن؛ يعمل البرنامج بنسخته الحالية";
    public const string UpdateRejected = "رُفض التحديث لأنه غير موثوق؛ يعمل البرنامج بنسخته الحالية";
    public const string UpdateHashMismatch = "الملف المنزّل تالف أو عُبث به؛ لم يُثبَّت شيء";
    public const string UpdateAuthenticodeInvalid = "توقيع ملف التحديث غير صالح؛ لم يُثبَّت شيء";
    public const string UpdateReady = "نسخة جديدة جاهزة، وستُثبَّت بعد إغلاق الفاتورة المفتوحة";

    // Boot and login dialogs.
    public const string AppTitle = "رواسي — نظام نقاط البيع";
    public const string BootActivationTitle = "تفعيل البرنامج";
    public const string BootActivate = "تفعيل";
    public const string BootCreateDatabaseTitle = "إنشاء ملف المحل";
    public const string BootPasswordLabel = "كلمة المرور";
    public const string BootConfirmPasswordLabel = "تأكيد كلمة المرور";
    public const string BootCreate = "إنشاء";
    public const string BootRecoveryKeyTitle = "مفتاح الاسترداد";
    public const string BootRecoveryKeyNote = "احفظ هذا المفتاح في مكان آمن خارج المحل؛ إن فُقد فلا يمكن فتح ملف المحل";
    public const string BootConfirmSavedKey = "أكّدت أنني حفظت المفتاح في مكان آمن";
    public const string BootContinue = "متابعة";
    public const string BootUnlockTitle = "فتح ملف المحل";
    public const string BootUnlock = "فتح";
    public const string BootForgotPassword = "نسيت كلمة المرور؟";
    public const string BootRecoverTitle = "الاستعادة بمفتاح الاسترداد";
    public const string BootNewPasswordLabel = "كلمة مرور جديدة";
    public const string BootRecover = "استعادة";
    public const string BootBrokenTitle = "ملف البيانات تالف";
    public const string BootBrokenNote = "أغلق البرنامج وتواصل مع الدعم؛ الملف لا يُفتح";
    public const string BootFirstManagerTitle = "إنشاء حساب المدير";
    public const string BootLoginLabel = "اسم الدخول";
    public const string BootDisplayNameLabel = "الاسم الظاهر";
    public const string BootCreateManager = "إنشاء المدير";
    public const string BootSignInTitle = "تسجيل الدخول";
    public const string BootSignIn = "دخول";
    public const string SignOut = "تسجيل الخروج";

    // Sale screen.
    public const string SaleSearchWatermark = "ابحث بالاسم أو امسح الباركود";
    public const string LabelName = "الاسم";
    public const string LabelQuantity = "الكمية";
    public const string LabelUnitPrice = "السعر";
    public const string LabelAmount = "المبلغ";
    public const string LabelSubtotal = "المجموع";
    public const string LabelDiscount = "الخصم";
    public const string LabelTotal = "الإجمالي";
    public const string LabelReceived = "المدفوع";
    public const string LabelChange = "الباقي";
    public const string LabelCompleteSale = "إتمام البيع";
    public const string LabelRemove = "حذف";
    public const string PrinterLabel = "طابعة";

    // Sale, retail layout.
    public const string SmartSearchWatermark = "ابحث بالاسم أو امسح الباركود";
    /// <summary>
    /// This hint is shown verbatim, asterisk included. Its word order reads right to left in the
    /// Arabic UI.
    /// </summary>
    public const string SmartSearchHint = "الكمية * الاسم ثم";
    public const string IncreaseQuantity = "زيادة الكمية";
    public const string DecreaseQuantity = "إنقاص الكمية";
    public const string SaleInvoiceTitle = "فاتورة جملة";
    public const string LabelCustomer = "الزبون";
    public const string WalkInCustomer = "زبون نقدي";
    public const string PayCash = "نقدًا";
    public const string PayBank = "بنكك";
    public const string PayCredit = "آجل";
    public const string LabelWholesaleDiscount = "خصم الجملة";
    public const string LabelUnitPriceLong = "سعر الوحدة";
    public const string LabelInStock = "متوفر";
    public const string LabelLowStock = "بقي";
    public const string LabelEnterKey = "إدخال";

    // Bank transaction number and the manual amount transferred to our account.
    public const string LabelTransactionNumber = "رقم العملية";
    public const string LabelTransferredAmount = "المبلغ المحوَّل (اختياري)";
    public const string LabelTransferredShort = "المبلغ المحوَّل";
    public const string TransferredHint = "إن اختلف عن الإجمالي";
    public const string TransactionNumberRequired = "أدخل رقم العملية قبل إتمام البيع";
    /// <summary>
    /// The rule of 4 to 64 characters, limited to digits, letters and dash, is stated only in this
    /// text. It is not checked here, so it must track the real validation.
    /// </summary>
    public const string TransactionNumberInvalid = "رقم العملية من 4 إلى 64 خانة: أرقام وحروف وشَرطة فقط";
    /// <summary>
    /// This text is for a bank transaction number that is already recorded on an earlier invoice.
    /// It tells the cashier that one transaction cannot be used twice.
    /// </summary>
    public const string BankakTransactionNumberUsed = "رقم العملية هذا مسجّل على فاتورة سابقة؛ العملية الواحدة لا تُستعمل مرتين";

    // Customer.
    public const string CustomerSearchWatermark = "ابحث عن الزبون بالاسم أو الهاتف";
    /// <summary>
    /// {0} receives the name typed into the customer search and is wrapped in Arabic quotation
    /// marks. The leading plus is the full-width form, not the ASCII character.
    /// </summary>
    public const string NewCustomerNamed = "＋ زبون جديد باسم «{0}»";
    public const string WholesaleApproved = "جملة معتمد";
    public const string RetailCustomer = "قطاعي";
    public const string PriorCredit = "رصيد آجل سابق";
    public const string PriorCreditShort = "آجل سابق";
    public const string CustomerNameUsed = "يوجد زبون بهذا الاسم؛ اختره من القائمة";

    // Settlement of a prior credit balance.
    public const string SettleButton = "تسديد";
    public const string SettleTitle = "سداد من الرصيد الآجل";
    public const string SettleAmount = "المبلغ المسدَّد";
    public const string SettleMethod = "طريقة السداد";
    public const string SettleNote = "ملاحظة (اختياري)";
    public const string BalanceAfter = "الرصيد بعد السداد";
    public const string BalanceOf = "من";
    public const string RecordPayment = "تسجيل السداد";
    public const string PaymentRecorded = "سُجّل السداد";
    public const string PaymentExceedsBalance = "المبلغ المسدَّد أكبر من الرصيد الآجل";
    public const string SettleAmountRequired = "أدخل المبلغ المسدَّد";
    /// <summary>
    /// Credit sales need a registered customer. The message asks the cashier to pick one before the
    /// sale can be completed.
    /// </summary>
    public const string CreditNeedsCustomer = "البيع الآجل يحتاج زبونًا مسجّلًا؛ اختر الزبون أولًا";
    public const string LabelLineTotal = "الإجمالي";
    public const string LabelItemsCount = "الأصناف";
    public const string LabelPiecesCount = "القطع";
    public const string LabelTotalDue = "الإجمالي المستحق";

    // The currency the till is priced in.
    public const string LabelCurrencyName = "جنيه سوداني";
    public const string SaleEmptyHint = "اكتب اسم الصنف أو امسح الباركود لبدء الفاتورة";
    public const string LabelAddResult = "إضافة";
    public const string LabelPrint = "طباعة";

    // Lookup by invoice number and voiding.
    public const string LabelInvoiceNumber = "رقم الفاتورة";
    public const string LabelFind = "بحث";
    public const string LabelVoid = "إلغاء";
    /// <summary>
    /// ConfirmVoid and CancelVoid are the two buttons under ConfirmVoidPrompt. Voiding is offered
    /// only after an invoice has been found by its number.
    /// </summary>
    public const string ConfirmVoid = "تأكيد";
    public const string ConfirmVoidPrompt = "هل تريد إلغاء هذه الفاتورة؟";
    public const string CancelVoid = "تراجع";

    // Catalog.
    public const string LabelBarcode = "الباركود";
    /// <summary>
    /// The caption states that the margin is entered as a percentage. For example, 25 means a
    /// quarter on top of cost, not a fraction like 0.25.
    /// </summary>
    public const string LabelMargin = "هامش الربح بالمئة";
    public const string LabelSuggestedPrice = "السعر المقترح";
    public const string LabelStockValue = "قيمة المخزون";
    public const string LabelTotalCost = "التكلفة الكلية";
    public const string LabelAverageCost = "متوسط التكلفة";

    // Purchases.
    public const string LabelItem = "الصنف";
    public const string LabelCurrency = "العملة";
    public const string LabelUnitCost = "تكلفة الوحدة";
    public const string LabelPreviewTotal = "الإجمالي بالجنيه";
    public const string LabelTodayRate = "سعر الدرهم اليوم";
    public const string LabelDayPurchases = "مشتريات اليوم";
    /// <summary>
    /// This mark labels purchase rows that are reversals. It is not shown for the original entries.
    /// </summary>
    public const string PurchaseReversalMark = "قيد عكسي";
    public const string Loading = "جارٍ التحميل…";
    public const string CatalogEmpty = "لا توجد أصناف بعد";
    public const string DayPurchasesEmpty = "لا توجد مشتريات اليوم";
    /// <summary>
    /// This is the text shown when the printer cannot be reached. It asks the user to check that
    /// the printer is switched on and connected.
    /// </summary>
    public const string PrinterUnavailable = "الطابعة غير متاحة. تأكد أنها مشغّلة ومتصلة.";

    // Expenses.
    public const string LabelCategory = "الفئة";
    public const string LabelSource = "المصدر";
    public const string LabelCategoryName = "اسم الفئة";
    public const string LabelDayExpenses = "مصروفات اليوم";
    public const string DayExpensesEmpty = "لا توجد مصروفات اليوم";

    // Cash.
    public const string LabelExpected = "المتوقع";
    public const string LabelCounted = "المعدود";
    public const string LabelMovementAmount = "مبلغ الإيداع أو السحب";
    public const string LabelMovementType = "الحركة";
    public const string LabelOwnerMovements = "حركات المالك";
    public const string DayMovementsEmpty = "لا توجد حركات اليوم";

    // Reports.
    public const string LabelSalesNet = "صافي المبيعات";
    public const string LabelSalesProfit = "ربح المبيعات";
    public const string LabelNetProfit = "صافي الربح";
    public const string LabelCashNet = "صافي النقد";
    public const string LabelExpensesColumn = "المصروفات";
    public const string LabelDay = "اليوم";
    public const string LabelExpensesByCategory = "مصروفات حسب الفئة";
    public const string LabelMonthlyDays = "أيام الشهر";
    public const string ReportsNoExpenses = "لا توجد مصروفات مسجّلة في هذا اليوم";
    public const string ReportsNoDays = "لا توجد بيانات لهذا الشهر";

    // Users and passwords.
    public const string LabelId = "المعرّف";
    public const string LabelLogin = "اسم الدخول";
    public const string LabelDisplayName = "الاسم الظاهر";
    public const string LabelRole = "الدور";
    public const string LabelStatus = "الحالة";
    public const string LabelPassword = "كلمة المرور";
    public const string LabelTime = "الوقت";
    public const string LabelActor = "الفاعل";
    public const string LabelAction = "الوصف";

    // Settings.
    public const string MenuSettings = "إعدادات المتجر";
    public const string LabelShopName = "اسم المتجر";
    public const string LabelShopPhone = "هاتف المتجر";
    public const string LabelFooter = "تذييل الإيصال";
    public const string LabelLogo = "الشعار";
    public const string LabelStamp = "الختم";
    public const string LabelSignature = "الإمضاء";
    public const string LabelPick = "اختيار";
    /// <summary>
    /// This status text replaces LabelPick once the logo, stamp or signature image has been chosen.
    /// </summary>
    public const string LabelImageSet = "تم اختياره";

    // Application updates.
    public const string MenuUpdate = "التحديث";
    public const string LabelCurrentVersion = "النسخة الحالية";
    public const string LabelCheckNow = "تحقق الآن";

    // Sign-up wizard.
    public const string SignupTitle = "أهلًا بك في رواسي";
    public const string SignupSubtitle = "أنشئ حسابك وجرّب البرنامج كاملًا 11 يومًا مجانًا، وتدفع بعدها إن أعجبك.";
    public const string SignupWithGoogle = "المتابعة بحساب Google";
    public const string SignupOr = "أو";
    public const string SignupEmailLabel = "البريد الإلكتروني";
    public const string SignupEmailHint = "نرسل إلى بريدك رمزًا من 6 أرقام للتأكد";
    public const string SignupSendCode = "إرسال الرمز إلى بريدي";
    public const string SignupTrialFree = "✓ تجربة 11 يومًا مجانًا تبدأ فور التسجيل — بلا رمز تفعيل ولا دفع مسبق";
    public const string SignupHaveAccount = "لديك حساب؟ سجّل الدخول";
    public const string SignupHaveCode = "لديك رمز تفعيل؟";
    public const string GoogleNotAvailable = "الدخول بـ Google غير متاح بعد، استعمل البريد";
    public const string EmailRequired = "أدخل بريدًا إلكترونيًا صحيحًا";
    public const string VerifyCodeTitle = "أدخل رمز التحقق";
    public const string VerifyCodeSent = "أرسلنا رمزًا من 6 أرقام إلى بريدك";
    public const string VerifyCodeConfirm = "تأكيد";
    public const string VerifyCodeResendAfter = "أعد الإرسال بعد";
    public const string VerifyCodeResendNow = "أعد الإرسال";
    public const string VerifyCodeChangeEmail = "غيّر البريد";
    public const string CodeInvalid = "الرمز يجب أن يكون 6 أرقام";
    public const string StoreNameTitle = "ما اسم محلك؟";
    public const string StoreNameSubtitle = "يظهر الاسم على الفواتير. يمكنك تغييره والشعار لاحقًا من الإعدادات.";
    public const string StoreNameLabel = "اسم المحل";
    public const string StoreNameCityLabel = "المدينة";
    public const string StoreNameCityOptional = "(اختياري)";
    public const string StoreNameManagerNote = "✓ حسابك هو حساب المدير تلقائيًا، وهذا الجهاز سُجّل باسمك دون أي رمز.";
    public const string StoreNameAllowUsage = "أسمح بإرسال بيانات استخدام مجهولة";
    public const string StoreNameAllowUsageNote = "تساعدنا في تطوير النظام: ما يُبحث عنه ولا يوجد، والأصناف الأكثر طلبًا، والأخطاء. لا أسماء زبائن ولا أرقامهم ولا أرقام عمليات بنكك. اختياري، ويمكنك تغييره من الإعدادات.";
    public const string StoreNameStart = "ابدأ البيع — فترة تجربة 11 يومًا";
    public const string StoreNameRequired = "أدخل اسم المحل";
    /// <summary>
    /// {0} receives the number of trial days left. The rest of the sentence says all features stay
    /// open during the trial.
    /// </summary>
    public const string TrialBarText = "فترة التجربة · باقٍ {0} يومًا — كل الميزات مفتوحة";
    public const string SubscribeNow = "اشترك الآن";
    public const string SubscribeTitle = "اشترك في رواسي";
    public const string SubscribeSubtitle = "بياناتك ومبيعاتك في التجربة تبقى كما هي.";
    public const string PlanMonthly = "شهري";
    public const string PlanYearly = "سنوي";
    public const string PlanMonthlyNote = "يُجدَّد كل شهر";
    /// <summary>
    /// This note describes the yearly plan as including two free months. The prices themselves are
    /// not stored in this class.
    /// </summary>
    public const string PlanYearlyNote = "شهران مجانًا";
    public const string SubscribeRateLabel = "سعر الدولار اليوم من رواسي";
    public const string SubscribeTransferLabel = "حوّل المبلغ عبر بنكك إلى حساب رواسي";
    /// <summary>
    /// This is the payee name shown for the subscription bank transfer. It is a fixed constant, so
    /// a different receiving account needs this line changed and the program rebuilt.
    /// </summary>
    public const string SubscribeBankAccountName = "سامر عادل كمال يوسف";
    public const string LabelReference = "رقم العملية";
    public const string LabelReceipt = "صورة الإشعار";
    public const string SubscribeSend = "إرسال الإشعار";
    public const string ReceiptRequired = "اختر صورة الإشعار";
    public const string ReferenceRequired = "أدخل رقم العملية";
    public const string PendingTitle = "وصل إشعارك، بانتظار التأكيد";
    public const string PendingSubtitle = "نراجع التحويل الآن. يتفعّل اشتراكك هنا تلقائيًا فور التأكيد، ولا تحتاج إلى إغلاق البرنامج.";
    public const string PendingTrialNote = "يمكنك متابعة البيع الآن، ففترة التجربة مستمرة حتى التأكيد.";
    public const string PendingBack = "العودة إلى البيع";
    public const string CurrencyPounds = "ج.س";
    public const string TrialAlreadyUsed = "هذا الجهاز استفاد من التجربة المجانية من قبل.";
    public const string SignupSideTitle = "رواسي · نظام نقاط البيع";
    public const string SignupSideSubtitle = "سجّل في دقيقة وابدأ البيع فورًا، دون رمز تفعيل.";
    public const string StepCreateAccount = "إنشاء الحساب";
    public const string StepVerifyCode = "رمز التحقق";
    public const string StepStoreName = "اسم المحل";
    public const string StepStartSelling = "ابدأ البيع";
    public const string ReceiptLabel = "بنكك";
    public const string VerifyCodeDidNotArrive = "لم يصلك الرمز؟";
    public const string ReceiptChooseLabel = "اختيار صورة الإشعار";
    public const string ReceiptImageFileType = "صورة الإشعار";
    public const string PendingSaleStoppedNote = "البيع متوقف حتى تأكيد الاشتراك. يتفعّل البرنامج هنا وحده فور التأكيد.";

    // Excel import, both the items sheet and the address book.
    public const string ExcelTitle = "استيراد من إكسل";
    public const string ExcelFileBadge = "إكسل";
    public const string ExcelBackToCatalog = "رجوع إلى الأصناف";
    public const string ExcelSegmentItems = "الأصناف";
    public const string ExcelSegmentCustomers = "الزبائن";
    public const string ExcelStepChoose = "اختيار الملف";
    public const string ExcelStepReview = "المراجعة";
    public const string ExcelStepImport = "الاستيراد";
    public const string ExcelNewTemplate = "ملف فاتورة جديدة";
    public const string ExcelCurrentTemplate = "ملف بأصنافي الحالية";
    public const string ExcelChooseFile = "اختيار ملف إكسل";
    public const string ExcelChooseAnother = "اختيار ملف آخر";
    public const string ExcelDownloadErrors = "تنزيل صفوف الأخطاء";
    /// <summary>
    /// {0} receives the number of rows that will be imported. It appears in the button caption.
    /// </summary>
    public const string ExcelImportButton = "إدخال الفاتورة ({0})";
    public const string ExcelFileSheetInfo = "الورقة الأولى · {0} صف · سعر الدرهم {1} جنيه";
    public const string ExcelRateMissing = "سعر الدرهم غير مسجّل";
    public const string ExcelKpiNew = "جاهز للإضافة";
    public const string ExcelKpiAddStock = "موجود — تُضاف الكمية";
    public const string ExcelKpiError = "فيه خطأ — لن يُستورد";
    public const string ExcelKpiTotalCost = "مجموع التكلفة";
    public const string ExcelRowNew = "✓ جديد";
    /// <summary>
    /// {0} receives the quantity that will be added to an existing item's stock.
    /// </summary>
    public const string ExcelRowAddStock = "● موجود — تُضاف الكمية {0}";
    /// <summary>
    /// This footer states that existing items are never deleted or changed, and that rows with
    /// errors are saved to a file for correction and re-upload.
    /// </summary>
    public const string ExcelFooterNote = "لا يُحذف أو يُعدَّل أي صنف موجود · الصفوف ذات الخطأ تُحفظ في ملف لتصحيحها وإعادة رفعها";
    public const string ExcelSuccessTitle = "تم إدخال الفاتورة";
    /// <summary>
    /// There are three slots. {0} receives the item count, {1} the piece count and {2} a third
    /// value placed after them.
    /// </summary>
    public const string ExcelSuccessDetail = "{0} صنفًا · {1} قطعة · {2}";
    public const string ExcelFileSaved = "حُفظ الملف في المكان الذي اخترته";
    public const string ExcelBadFile = "الملف ليس ملف إكسل صحيحًا؛ أعد تصديره من البرنامج ثم املأه";
    public const string ExcelPickFailed = "تعذّر فتح اختيار الملف؛ أعد المحاولة";
    public const string CatalogExcelImport = "إكسل";

    // One Arabic sentence per cause, so the cashier is told what to fix and
    // where — never a bare code, never the English name of the failing check.
    public const string ExcelErrorEmptyName = "اسم فارغ";
    public const string ExcelErrorInvalidQuantity = "الكمية غير صحيحة";
    public const string ExcelErrorUnknownCurrency = "العملة غير معروفة";
    public const string ExcelErrorInvalidBarcode = "الباركود غير صحيح";
    /// <summary>
    /// The missing cost has two wordings. A new item cannot be created without a cost, while for an
    /// existing item the message only notes that the cost cell is empty.
    /// </summary>
    public const string ExcelErrorMissingCostNew = "تكلفة مفقودة لصنف جديد";
    public const string ExcelErrorMissingCostExisting = "التكلفة فارغة";
    public const string ExcelErrorInvalidCost = "التكلفة غير صحيحة";
    public const string ExcelErrorMissingPrice = "سعر البيع فارغ";
    public const string ExcelErrorInvalidPrice = "سعر البيع غير صحيح";
    public const string ExcelErrorEmptyDevice = "اسم الجهاز فارغ";
    /// <summary>
    /// This error applies to a row priced in dirhams when the program has no dirham rate recorded.
    /// </summary>
    public const string ExcelErrorDirhamRateMissing = "درهم بلا سعر درهم في البرنامج";
    /// <summary>
    /// Duplicate names and duplicate barcodes are flagged within the imported file itself, and the
    /// wording says so.
    /// </summary>
    public const string ExcelErrorDuplicateName = "الاسم مكرر في الملف";
    public const string ExcelErrorDuplicateBarcode = "الباركود مكرر في الملف";
    /// <summary>
    /// These are the header captions for the import review grid and the error-rows file.
    /// </summary>
    public const string ExcelColumnItem = "الصنف";
    public const string ExcelColumnDevice = "الجهاز";
    public const string ExcelColumnSalePrice = "سعر البيع";
    public const string ExcelColumnCost = "التكلفة";
    public const string ExcelColumnCurrency = "العملة";
    public const string ExcelColumnQuantity = "الكمية";
    /// <summary>
    /// ExcelColumnStatus holds the per-row result, such as new, add stock, or an error sentence
    /// from ExcelError.
    /// </summary>
    public const string ExcelColumnStatus = "الحالة";

    public static string ExcelError(Core.ExcelErrorCode code) => code switch
    {
        Core.ExcelErrorCode.EmptyName => ExcelErrorEmptyName,
        Core.ExcelErrorCode.InvalidQuantity => ExcelErrorInvalidQuantity,
        Core.ExcelErrorCode.UnknownCurrency => ExcelErrorUnknownCurrency,
        Core.ExcelErrorCode.InvalidBarcode => ExcelErrorInvalidBarcode,
        Core.ExcelErrorCode.MissingCostNew => ExcelErrorMissingCostNew,
        Core.ExcelErrorCode.MissingCostExisting => ExcelErrorMissingCostExisting,
        Core.ExcelErrorCode.InvalidCost => ExcelErrorInvalidCost,
        Core.ExcelErrorCode.MissingPrice => ExcelErrorMissingPrice,
        Core.ExcelErrorCode.InvalidPrice => ExcelErrorInvalidPrice,
        Core.ExcelErrorCode.EmptyDevice => ExcelErrorEmptyDevice,
        Core.ExcelErrorCode.DirhamRateMissing => ExcelErrorDirhamRateMissing,
        Core.ExcelErrorCode.DuplicateName => ExcelErrorDuplicateName,
        Core.ExcelErrorCode.DuplicateBarcode => ExcelErrorDuplicateBarcode,
        _ => ExcelErrorEmptyName,
    };
}
