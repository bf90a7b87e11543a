using System.Collections.Generic;

using Welronix.Remote.Format;
using Welronix.Util;
using Welronix.Log;
using System.Reflection;

namespace Welronix.Remote.Format
{
    public static class FormatterHelper
    {
        /// <summary>
        /// className must be a full type name inside this assembly. An unknown name gives null, and
        /// the cast or Initialize then throws.
        /// </summary>
        public static IFormatter<T> GetInstance<T>(Metadata m, string className)
        {
            IFormatter<T> f = (IFormatter<T>)System.Reflection.Assembly.GetExecutingAssembly()
                .CreateInstance(className);
            if (m != null)
                f.Initialize(m);

            return f;
        }

        /// <summary>
        /// Tries to format the specified members in the node with a specified formatter.
        /// </summary>
        public static bool Format<T>(IDirectoryNode node, IFormatter<string> f, Logger log)
        {
            bool rv = false;

            foreach (string field in f.Fields)
            {
                string value;
                if (ClassUtil.GetPropertyValue(node, field, out value)) // if able to read the value of the member by field name
                {
                    if (StringUtil.HasContent(value))                       // if value has a value
                    {
                        if (!f.IsValid(value))                              // if value is not valid to the formatter
                        {
                            string newvalue = f.Format(value);              // ask the formatter to format the value
                            
                            // Skipping unchanged values avoids needless writes and log lines when
                            // the formatter cannot improve an invalid value.
                            if (!StringUtil.IsEqual(value, newvalue))       // if the formatted value is not the same as the input
                            {
                                if (ClassUtil.SetPropertyValue(node, field, newvalue))
                                {
                                    if (log != null)
                                        log.Info("FormatterHelper.Format",
                                            "Value formatted, field=" + field + " old=" + value + " new=" + newvalue + " node=" + node);
                                    rv = true;
                                }
                                else
                                {
                                    if (log != null)
                                        log.Error("FormatterHelper.Format",
                                            "Failed to set property, field=" + field + " old=" + value + " new=" + newvalue + " node=" + node);
                                }
                            }
                        }
                    }
                }

            }

            return rv;
        }

        /// <summary>
        /// Holds one instance of each known string formatter; new formatters must be added here to
        /// be listed.
        /// </summary>
        public static List<IFormatter<string>> ListFormatters()
        {
            return new List<IFormatter<string>>()
            {
                new SwedishPhonenumberFormatter()
            };
        }
    }
}
