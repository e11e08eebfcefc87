/*
 * Maps each licence status to a dialog title through T, which reads L10n.Language on every call,
 * so a title follows the current language whenever it is asked for.
 */
namespace Rise
{
    /// <summary>
    /// Text of the trial and activation dialog, chosen like L10n.T: English for "en", Chinese
    /// otherwise.
    /// </summary>
    internal static class PurchaseCopy
    {
        public static string T(string zh, string en) { return L10n.Language == "en" ? en : zh; }

        public static string StatusTitle(LicenseStatus status)
        {
            switch (status)
            {
                case LicenseStatus.Trial: return T("免费试用中", "Free trial");
                case LicenseStatus.Activated: return T("已激活", "Activated");
                case LicenseStatus.Expired: return T("试用已结束", "Trial ended");
                case LicenseStatus.ClockChanged: return T("系统时间被调早了", "System clock was set back");
                case LicenseStatus.InvalidLicense: return T("授权无效", "License not valid");
                // Any status not listed above, including a value outside the named ones, falls
                // here and gets the unreadable-record title.
                default: return T("无法读取授权记录", "License record unavailable");
            }
        }
    }
}
