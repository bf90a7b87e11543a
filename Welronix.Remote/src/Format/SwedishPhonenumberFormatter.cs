/*
 * Checks and formats phone numbers into the international Swedish form with the country code 46.
 * IsValid accepts only numbers already in that form. Format strips a leading "+46", "0046" or,
 * when long enough, "46", drops leading zeros and keeps the digits. It returns false and the input
 * unchanged for short input or other country codes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Welronix.Util;

namespace Welronix.Remote.Format
{
  public class SwedishPhonenumberFormatter : IFormatter<string>
  {
    private const string CC = "46";

    public string Name
    {
      get { return "Sweden"; }
    }

    public FormatterType Supports
    {
      get { return FormatterType.Phonenumber | FormatterType.Mobilenumber; }
    }

    public EntityType EntityTypes
    {
      get { return EntityType.User | EntityType.Device; }
    }

    public List<string> Fields
    {
      get { return new List<string>() { "PhoneNumber", "Phonenumber", "Mobile" }; }
    }      

    public void Initialize(Metadata m)
    {}

    public bool IsValid(string v)
    {     
      // Rejects a zero right after the country code, so the national trunk zero must already be
      // gone.
      return v.HasContent() && v.StartsWith("+46") && v.IsDigits(1) && v.Length > 8 && v[3] != '0';
    }

    public string Format(string v)
    {
      string f;

      Format(v, out f);

      return f;
    }

    public bool Format(string v, out string formatted)
    {
      if (!v.HasContent())
        throw new ArgumentException("input value is empty or null");

      bool valid = false;
      StringBuilder sb = new StringBuilder();

      // Input shorter than six characters, or that starts with '+' but not "+46", gives false and
      // is handed back unchanged.
      if (v.Length >= 6)
      {
        bool isCountryCode = v.StartsWith("+46");
        if (isCountryCode || v[0] != '+')
        {
          if (isCountryCode)
            v = v.Substring(CC.Length + 1);
          else if (v.StartsWith("0046"))
            v = v.Substring(CC.Length + 2);
          else if (v.StartsWith(CC) && v.Length >= 9)
            v = v.Substring(CC.Length);

          sb.Append("+"); 
          sb.Append(CC);

          // Remove leading 0 after cc
          bool firstDigit = true;
          // Zeros are skipped until the first nonzero digit, and other non-digit characters are
          // dropped; for example, "070-123 45 67" becomes "+46701234567".
          foreach (char c in v)
          {
            if (firstDigit && c == '0')
              continue;
            if (Char.IsDigit(c))
            {
              firstDigit = false;
              sb.Append(c);
            }
          }
          valid = true;
        }
      }

      formatted = valid ? sb.ToString() : v;

      return valid;
    }
  }

}
