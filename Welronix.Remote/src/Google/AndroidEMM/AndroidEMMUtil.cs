/*
 * Static helpers for the EMM code. They normalise product ids to the "app:" form, turn exceptions
 * into a short message, and wrap a response string in CDATA inside an optional element. The
 * private constructor prevents instances from being created.
 */
using System;
using System.Text;

namespace Welronix.Remote.Google.AndroidEMM
{
    public class AndroidEMMUtil
    {
        private AndroidEMMUtil()
        {
        }

        /// <summary>
        /// Formats product identifiers consistently
        /// </summary>
        public static string FormatProductId(string productId)
        {
            // Adds the prefix only when it is missing. For example, "com.x" becomes "app:com.x",
            // "app:com.x" is unchanged, and "" becomes "app:".
            if(productId == null)
            {
                throw new ArgumentException("Product id must not be null");
            }

            if(!productId.StartsWith("app:"))
            {
                productId = "app:" + productId;
            }

            return productId;
        }

        /// <summary>
        /// Provides a more consice string that describes the problem
        /// </summary>
        public static string FormatException(Exception ex)
        {
            // Prefers the API error message. It falls back to ex.Message when the exception isn't
            // an AndroidEMMException, carries no EMM error, or that message is empty.
            string errorString = null;
            if(ex is AndroidEMMException)
            {
                if(((AndroidEMMException)ex).HasEMMError)
                {
                    errorString = ((AndroidEMMException)ex).Error.Message;
                }
            }

            if(string.IsNullOrEmpty(errorString))
            {
                errorString = ex.Message;
            }

            return errorString;
        }

        /// <summary>
        /// Null arguments are treated as empty. For example, ("r", "x") gives
        /// "&lt;r&gt;&lt;![CDATA[x]]&gt;&lt;/r&gt;", and an empty parent name gives just
        /// "&lt;![CDATA[x]]&gt;". The response text is inserted as-is.
        /// </summary>
        public static string WrapRequestInCDATA(string parentNodeName, string response)
        {
            if(response == null)
            {
                response = "";
            }

            if(parentNodeName == null)
            {
                parentNodeName = "";
            }

            // The extra 32 characters of initial capacity cover the CDATA markers and both tags.
            var sb = new StringBuilder((response.Length + parentNodeName.Length + 32));
            if(!string.IsNullOrEmpty(parentNodeName))
            {
                sb.Append('<').Append(parentNodeName).Append('>');
            }

            sb.Append("<![CDATA[").Append(response).Append("]]>");

            if (!string.IsNullOrEmpty(parentNodeName))
            {
                sb.Append("</").Append(parentNodeName).Append('>');
            }

            return sb.ToString();
        }
    }
}
