/*
 * Supplies the SyncML WBXML token tables for CodeSpace: page 0 holds the main element names under
 * the namespace syncml:SYNCML1.2, and page 1 holds the meta-information names under syncml:metinf.
 * CodeSpace runs Initialize once, on first use, and indexes pages by insertion order, which is
 * what makes PAGE_SYNCML and PAGE_METAINF valid page ids. The three integer constants and the
 * three string identifiers are the forms SupportsPublicIdentifier accepts.
 */
#region Using Directives

using System;

#endregion

namespace Welronix.Wbxml.CodeSpaces
{
    public class SyncML : CodeSpace
    {
        /// <summary>
        /// These values must match the order of the AddCodePage calls in Initialize;
        /// SelectedCodePage checks a value such as PAGE_METAINF against the list built there.
        /// </summary>
        public const int PAGE_SYNCML = 0x00;
        public const int PAGE_METAINF = 0x01;

        /// <summary>
        /// GetPublicIdentifiers lists all three constants, and PUBLIC_ID_SYNCML12 is the default
        /// returned by GetDefaultPublicIdentifier.
        /// </summary>
        public const int PUBLIC_ID_SYNCML10 = 4049;
        public const int PUBLIC_ID_SYNCML11 = 4051;
        public const int PUBLIC_ID_SYNCML12 = 4609;

        public SyncML() { }

        protected override void Initialize()
        {
            // Only one page 0 is built, so it reports this namespace whichever of the three public
            // identifiers a document carries. Tag values start at 0x05 because WBXML reserves 0x00
            // to 0x04 for global tokens on every page.
            CodePage codePage = new CodePage("syncml:SYNCML1.2");
            codePage.AddToken(0x05, "Add");
            codePage.AddToken(0x06, "Alert");
            codePage.AddToken(0x07, "Archive");
            codePage.AddToken(0x08, "Atomic");
            codePage.AddToken(0x09, "Chal");
            codePage.AddToken(0x0A, "Cmd");
            codePage.AddToken(0x0B, "CmdID");
            codePage.AddToken(0x0C, "CmdRef");
            codePage.AddToken(0x0D, "Copy");
            codePage.AddToken(0x0E, "Cred");
            codePage.AddToken(0x0F, "Data");
            codePage.AddToken(0x10, "Delete");
            codePage.AddToken(0x11, "Exec");
            codePage.AddToken(0x12, "Final");
            codePage.AddToken(0x13, "Get");
            codePage.AddToken(0x14, "Item");
            codePage.AddToken(0x15, "Lang");
            codePage.AddToken(0x16, "LocName");
            codePage.AddToken(0x17, "LocURI");
            codePage.AddToken(0x18, "Map");
            codePage.AddToken(0x19, "MapItem");
            codePage.AddToken(0x1A, "Meta");
            codePage.AddToken(0x1B, "MsgID");
            codePage.AddToken(0x1C, "MsgRef");
            codePage.AddToken(0x1D, "NoResp");
            codePage.AddToken(0x1E, "NoResults");
            codePage.AddToken(0x1F, "Put");
            codePage.AddToken(0x20, "Replace");
            codePage.AddToken(0x21, "RespURI");
            codePage.AddToken(0x22, "Results");
            codePage.AddToken(0x23, "Search");
            codePage.AddToken(0x24, "Sequence");
            codePage.AddToken(0x25, "SessionID");
            codePage.AddToken(0x26, "SftDel");
            codePage.AddToken(0x27, "Source");
            codePage.AddToken(0x28, "SourceRef");
            codePage.AddToken(0x29, "Status");
            codePage.AddToken(0x2A, "Sync");
            codePage.AddToken(0x2B, "SyncBody");
            codePage.AddToken(0x2C, "SyncHdr");
            codePage.AddToken(0x2D, "SyncML");
            codePage.AddToken(0x2E, "Target");
            codePage.AddToken(0x2F, "TargetRef");
            // No token is assigned to 0x30, so the values jump from TargetRef at 0x2F to VerDTD at
            // 0x31.
            codePage.AddToken(0x31, "VerDTD");
            codePage.AddToken(0x32, "VerProto");
            codePage.AddToken(0x33, "NumberOfChanges");
            codePage.AddToken(0x34, "MoreData");
            codePage.AddToken(0x35, "Field");
            codePage.AddToken(0x36, "Filter");
            codePage.AddToken(0x37, "Record");
            codePage.AddToken(0x38, "FilterType");
            codePage.AddToken(0x39, "SourceParent");
            codePage.AddToken(0x3A, "TargetParent");
            codePage.AddToken(0x3B, "Move");
            codePage.AddToken(0x3C, "Correlator");
            this.AddCodePage(codePage);

            //
            // Code page 1
            //
            codePage = new CodePage("syncml:metinf");
            // Page 1 restarts at 0x05, so a byte's meaning depends on the selected page: for
            // example, 0x0F is Data on page 0 but Next here.
            codePage.AddToken(0x05, "Anchor");
            codePage.AddToken(0x06, "EMI");
            codePage.AddToken(0x07, "Format");
            codePage.AddToken(0x08, "FreeID");
            codePage.AddToken(0x09, "FreeMem");
            codePage.AddToken(0x0A, "Last");
            codePage.AddToken(0x0B, "Mark");
            codePage.AddToken(0x0C, "MaxMsgSize");
            codePage.AddToken(0x0D, "Mem");
            codePage.AddToken(0x0E, "MetInf");
            codePage.AddToken(0x0F, "Next");
            codePage.AddToken(0x10, "NextNonce");
            codePage.AddToken(0x11, "SharedMem");
            codePage.AddToken(0x12, "Size");
            codePage.AddToken(0x13, "Type");
            codePage.AddToken(0x14, "Version");
            codePage.AddToken(0x15, "MaxObjSize");
            codePage.AddToken(0x16, "FieldLevel");
            // Added second, so this page gets id 1, matching PAGE_METAINF.
            this.AddCodePage(codePage);
        }

        public override int GetDefaultPublicIdentifier()
        {
            return PUBLIC_ID_SYNCML12;
        }

        public override int[] GetPublicIdentifiers()
        {
            // A new array is built on each call, so callers may modify it without affecting the
            // class.
            return new int[] { PUBLIC_ID_SYNCML10, PUBLIC_ID_SYNCML11, PUBLIC_ID_SYNCML12 };
        }

        /// <summary>
        /// Checks the supplied public identifier to see if this codespace
        /// supports it.
        /// </summary>
        /// <param name="publicId"></param>
        /// <returns></returns>
        public override bool SupportsPublicIdentifier(object publicId)
        {
            // An int must equal one of the three constants, and a string must exactly and
            // case-sensitively equal one of the listed identifiers. Null or any other type yields
            // false.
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
                // This string list is separate from the integer constants, so adding a version
                // means updating both.
                string[] ids = new string[] { "-//SYNCML//DTD SyncML 1.0//EN", "-//SYNCML//DTD SyncML 1.1//EN", "-//SYNCML//DTD SyncML 1.2//EN" };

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
