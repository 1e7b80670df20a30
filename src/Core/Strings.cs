/*
 * Holds the user-facing Arabic text as compile-time constants grouped by screen;
 * Notification.Display reads CallWaiter, RequestBill and Table, so editing those changes the
 * rewritten notification text.
 */
namespace Ralverio.Core
{
    public static class Strings
    {
        /// <summary>
        /// AppName and AppFullName hold identical text; changing one does not change the other.
        /// </summary>
        public const string AppName = "الويتر";
        public const string AppFullName = "الويتر";

        public const string Notifications = "الإشعارات";
        /// <summary>
        /// CallWaiter and RequestBill are the labels Notification.Display puts after the 🛎 and 💰
        /// emoji when it rewrites call and bill messages.
        /// </summary>
        public const string CallWaiter = "نداء الويتر";
        public const string RequestBill = "طلب الحساب";
        public const string NewOrder = "طلب جديد";
        /// <summary>
        /// Display inserts Table between the label and the table identifier captured from the
        /// message.
        /// </summary>
        public const string Table = "طاولة";
        public const string WaitingForNotifications = "في انتظار الإشعارات…";
        public const string Done = "تم";
        public const string ClearAll = "مسح الكل";
        public const string Waiting = "منتظر";

        // Orders dashboard
        public const string Orders = "الطلبات";
        /// <summary>
        /// NewOrders and Preparing pair with NoNewOrders and NoPreparing, which are their
        /// empty-list texts.
        /// </summary>
        public const string ActiveOrders = "الطلبات النشطة";
        public const string OrderDetails = "تفاصيل الطلب";
        public const string NewOrders = "جديدة";
        public const string Preparing = "قيد التحضير";
        public const string NoNewOrders = "لا توجد طلبات جديدة";
        public const string NoPreparing = "لا شيء قيد التحضير";
        public const string View = "عرض";
        public const string Min = "دقيقة";
        public const string Subtotal = "الإجمالي الفرعي";
        public const string Service = "الخدمة";
        public const string Tax = "الضريبة";
        public const string Total = "الإجمالي";
        public const string Free = "مجاني";
        /// <summary>
        /// These action labels carry their emoji or ✕ inside the constant, so callers add none.
        /// </summary>
        public const string StartPreparing = "بدء التحضير 🍳";
        public const string MarkDelivered = "تم التسليم ✅";
        public const string RejectOrder = "رفض الطلب ✕";
        public const string CancelOrder = "إلغاء الطلب ✕";
        /// <summary>
        /// Both confirmation prompts are complete questions ending in the Arabic question mark.
        /// </summary>
        public const string ConfirmRemoveItem = "هل تريد حذف هذا الصنف من الطلب؟";
        public const string ConfirmCancelOrder = "هل أنت متأكد من إلغاء هذا الطلب؟";

        public const string TodayOrders = "طلبات اليوم";
        public const string TodayRevenue = "الإيراد";
        public const string ViewAll = "عرض الكل";

        // Order history window
        public const string OrderHistory = "سجل الطلبات";
        /// <summary>
        /// HistoryRevenue repeats the TodayRevenue text as a separate constant, so the two can be
        /// edited independently.
        /// </summary>
        public const string HistoryOrders = "الطلبات";
        public const string HistoryRevenue = "الإيراد";
        public const string ColItems = "الأصناف";
        public const string ColStatus = "الحالة";
        public const string ColTime = "الوقت";
        public const string ItemsUnit = "صنف";
        public const string Loading = "جارٍ التحميل…";
        public const string NoOrdersFound = "لا توجد طلبات";

        public const string BrandTagline = "نظام نداء الويتر";
        public const string BrandUrl = "www.ralverio.com";
        public const string CatRestaurant = "مطعم";
        public const string CatCafe = "كافيه";
        public const string CatBoth = "مطعم وكافيه";

        /// <summary>
        /// Connected, Connecting and Disconnected match the ConnState members; Reconnecting has no
        /// matching enum value.
        /// </summary>
        public const string Connected = "متصل";
        public const string Connecting = "جارٍ الاتصال…";
        public const string Reconnecting = "إعادة الاتصال…";
        public const string Disconnected = "غير متصل";

        public const string SignIn = "تسجيل الدخول";
        public const string Phone = "رقم الموبايل";
        public const string Password = "كلمة المرور";
        public const string ForgotPassword = "نسيت كلمة المرور؟";
        public const string SigningIn = "جارٍ الدخول…";
        public const string LoginFailed = "بيانات الدخول غير صحيحة";
        public const string NoConnection = "تعذّر الاتصال بالخادم — تحقق من الإنترنت";
        public const string AccountBanned = "تم إيقاف هذا الحساب";
        public const string NoCompany = "هذا الحساب غير مرتبط بأي مكان";
        /// <summary>
        /// CashierOnly contains an embedded \n, so it spans two lines wherever it is shown.
        /// </summary>
        public const string CashierOnly = "هذا البرنامج لحسابات الكاشير فقط.\nاستخدم حساب الكاشير الذي أنشأته من لوحة التحكم.";
        public const string PhoneRequired = "أدخل رقم الموبايل وكلمة المرور";

        public const string Open = "فتح";
        public const string OpenDashboard = "فتح لوحة الكاشير";
        /// <summary>
        /// MuteFor15 writes its number with Arabic-Indic digits inside the text.
        /// </summary>
        public const string MuteFor15 = "كتم الصوت ١٥ دقيقة";
        public const string Unmute = "إلغاء الكتم";
        public const string StartWithWindows = "التشغيل مع الويندوز";
        public const string SignOut = "تسجيل الخروج";
        public const string Exit = "خروج";

        public const string UpdateAvailable = "تحديث جديد متاح";
        public const string UpdateNow = "تحديث الآن";
        public const string UpdateDownloading = "جارٍ التنزيل…";
        public const string UpdateRequired = "تحديث مطلوب";
        public const string Version = "الإصدار";
        /// <summary>
        /// StillRunning is built from two literals joined at compile time, with \n separating its
        /// two lines.
        /// </summary>
        public const string StillRunning = "البرنامج ما زال يعمل في الخلفية.\n" +
            "للخروج نهائيًا اضغط يمين على الأيقونة ← خروج.";
    }
}
