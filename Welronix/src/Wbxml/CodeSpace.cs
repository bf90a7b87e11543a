#region Using Directives

using System;
using System.Collections.Generic;
using System.Linq;

#endregion

namespace Welronix.Wbxml
{
    /// <summary>
    /// Provides a wrapper around multiple codepages
    /// </summary>
    public abstract class CodeSpace
    {
        #region Fields

        private readonly List<CodePage> codePages = new List<CodePage>();
        private bool initialized = false;
        private int selectedCodePage = 0;

        public const int FIRST_CODEPAGE = 0;

        #endregion

        #region Constructors

        public CodeSpace()
        {
            SelectedCodePage = FIRST_CODEPAGE;
        }

        #endregion

        #region Methods

        public void AddCodePage(CodePage codePage)
        {
            codePages.Add(codePage);
        }

        /// <summary>
        /// Represents an WBXML codepage
        /// </summary>
        /// <param name="codePageId"></param>
        /// <returns></returns>
        public virtual CodePage GetCodePage(int codePageId)
        {
            InternalInitialize();
            ValidateCodePageRange(codePageId);
            return codePages[codePageId];
        }

        /// <summary>
        /// Executes the abstract method to initialize CodePages (once only)
        /// </summary>
        private void InternalInitialize()
        {
            if (!initialized)
            {
                Initialize();
                initialized = true;
            }
        }

        /// <summary>
        /// Used to initialize after construction, must add all codepages
        /// </summary>
        protected abstract void Initialize();
        public abstract int GetDefaultPublicIdentifier();
        public abstract int[] GetPublicIdentifiers();

        public abstract bool SupportsPublicIdentifier(object publicId);

        private void ValidateCodePageRange(int codePageId)
        {
            if (codePageId < 0 || codePageId >= codePages.Count)
            {
                throw new IndexOutOfRangeException("Code page not available for supplied id");
            }
        }

        /// <summary>
        /// Gets the name of the token from the current selected code page
        /// </summary>
        /// <param name="token"></param>
        /// <returns></returns>
        public string GetToken(int token)
        {
            InternalInitialize();
            return codePages[selectedCodePage].GetToken(token);
        }

        /// <summary>
        /// Gets the token for a name from the current selected code page
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public byte GetTag(string name)
        {
            InternalInitialize();
            return codePages[selectedCodePage].GetTag(name);
        }

        /// <summary>
        /// Attempts to locate a given token name in the codepages
        /// in this CodeSpace
        /// </summary>
        /// <param name="name"></param>
        /// <returns>CodePage id that contains this name or 
        /// -1 if code was not found</returns>
        public int FindCodePageByToken(string name)
        {
            int codePage = -1;
            InternalInitialize();

            // Try all code pages
            for (int i = 0; i < codePages.Count; i++)
            {
                if ((codePage = ContainsToken(i, name)) != -1)
                {
                    break;
                }
            }

            return codePage;
        }

        public int ContainsToken(int codePageId, string name)
        {
            InternalInitialize();
            ValidateCodePageRange(codePageId);

            if (codePages[codePageId].ContainsToken(name))
            {
                return codePageId;
            }

            return -1;
        }
        #endregion

        #region Properties

        public int SelectedCodePage
        {
            get { return selectedCodePage; }
            set
            {
                // Only check to ensure valid codepage except for default 0
                // page as this may not be setup yet
                if (value != FIRST_CODEPAGE)
                {
                    InternalInitialize();
                    ValidateCodePageRange(value);
                }

                selectedCodePage = value;
            }
        }

        public string NameSpace
        {
            get { return codePages[selectedCodePage].NameSpace; }
        }

        #endregion
    }
}
