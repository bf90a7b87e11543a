/*
 * Defines the two-page token table and the public identifiers for a WBXML code space. CodeSpace
 * calls Initialize lazily, once, before its first lookup. SupportsPublicIdentifier accepts an
 * identifier given either as an integer or as a string.
 */
#region Using Directives

using System;

#endregion

namespace Welronix.Wbxml.CodeSpaces
{
    public class ClientProvisioning : CodeSpace
    {
        private const int PAGE_0 = 0;
        private const int PAGE_1 = 1;

        public const int PUBLIC_ID_CP = 11;

        public ClientProvisioning() { }

        /// <summary>
        /// Pages are indexed in the order they are added, so this page must be added first to get
        /// id 0; page 1 repeats only the characteristic and parm tokens.
        /// </summary>
        protected override void Initialize()
        {
            CodePage codePage = new CodePage();

            codePage.AddToken(0x05, "wap-provisioningdoc");
            codePage.AddToken(0x06, "characteristic");
            codePage.AddToken(0x07, "parm");

            this.AddCodePage(codePage);

            //
            // Code page 1
            //
            codePage = new CodePage();
            codePage.AddToken(0x06, "characteristic");
            codePage.AddToken(0x07, "parm");

            AddCodePage(codePage);
        }

        public override int GetDefaultPublicIdentifier()
        {
            return PUBLIC_ID_CP;
        }

        public override int[] GetPublicIdentifiers()
        {
            return new int[] { GetDefaultPublicIdentifier() };
        }

        /// <summary>
        /// Integers are compared against GetPublicIdentifiers, and strings must exactly and
        /// case-sensitively match one of the two listed identifiers. Any other type, including
        /// null, returns false.
        /// </summary>
        public override bool SupportsPublicIdentifier(object publicId)
        {
            if (publicId is int)
            {
                int idint = (int)publicId;

                foreach (int id in GetPublicIdentifiers())
                {
                    if (id == idint)
                    {
                        return true;
                    }
                }
            }
            else if (publicId is string)
            {
                string[] ids = new string[] { "-//WAPFORUM//DTD PROV 1.0//EN", "-//WAPFORUM//DTD PROV 1.1//EN" };

                string idstr = (string)publicId;

                foreach (string id in ids)
                {
                    if (id.Equals(idstr))
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
