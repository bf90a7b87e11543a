/*
 * Constant defaults grouped by area: mail template file paths, directory paths for sync-only
 * devices and administrators, and password policy limits. Mail.GetValue finds one of the mail
 * constants by name at run time.
 */
using System;
using System.Linq;

// Never remove any items from these classes! it's an DB key...

namespace Welronix.Remote
{
  public static class DefaultValues
  {
    public static class Mail
    {
      public const string SelfserviceMobileRegistrationTemplatePath = "registration/user_reg_mobile.html";
      public const string SelfserviceRegistrationTemplatePath = "registration/user_reg_user.html";
      public const string AdminRegistrationTemplatePath = "registration/user_reg_server.html";
      public const string PasswordRecoveryTemplatePath = "registration/user_recovery.html";
      public const string DeviceRegistrationTemplatePath = "registration/device_reg_mail{0}.html";
      public const string DeviceCreateTemplatePath = "registration/device_create_mail.html";
      public const string DirectoryUpdateTemplatePath = "extender/directory_update_mail.html";

      /// <summary>
      /// Scans Mail's public fields for a const whose name matches case-insensitively and returns
      /// its value, or null if none matches. GetValue ignores its argument for static fields.
      /// Example: passwordrecoverytemplatepath gives registration/user_recovery.html.
      /// </summary>
      public static string GetValue(string fieldName)
      {
        foreach (System.Reflection.FieldInfo field in typeof(Mail).GetFields())
        {
          if (field.IsLiteral && field.Name.Equals(fieldName, StringComparison.CurrentCultureIgnoreCase))
            return field.GetValue(field).ToString();
        }

        return null;
      }
    }

    public static class Paths
    {
      public const string SyncOnlyDevices = "root/unsorted";
      public const string AdministrativeUsers = "root/administrators";
    }

    public static class PasswordPolicy
    {
      public const bool Enabled = false;
      public const int MinimumChars = 6;
      public const int MinimumNumeric = 1;
      public const int MinimumUppercase = 1;
      public const int MinimumNonAlphaNum = 0;
      public const string AllowedNonAlphaNum = "_-!@#*?():;.,<>";
    }
  }
}
