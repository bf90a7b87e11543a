/*
 * Notification type name constants, each string equal to its own field name.
 */
namespace Welronix.Remote.Notifications
{
    public static class NotificationTypes
    {
        public static string CertificateIsAboutToExpire = "CertificateIsAboutToExpire";
        public static string CertificateExpired = "CertificateExpired";
        public static string TermsAndConditionsNotSigned = "TermsAndConditionsNotSigned";
    }
}
