using System;

namespace Welronix.Remote {
    /// <summary>
    /// Can be placed on any target. It carries a set of WelronixAttributeFlag bits.
    /// </summary>
    [AttributeUsageAttribute(AttributeTargets.All)]
    public class WelronixAttribute : Attribute {

		private WelronixAttributeFlag flags;

        /// <summary>
        /// Constructor
        /// </summary>
		public WelronixAttribute(WelronixAttributeFlag flags) {
			this.flags = flags;
		}

        /// <summary>
        /// Gets or sets the welronix attribute flag.
        /// Any combination of WelronixAttributeFlags are allowed
        /// </summary>
		public WelronixAttributeFlag WelronixFlag {
			get { return flags; }
			set { flags = value; }
		}

        /// <summary>
        /// Check if the node has the specified WelronixAttributeFlag
        /// </summary>
        /// <param name="flag">The node attribute</param>
        /// <returns>True if the existingFlags contains the specified flag</returns>
        public bool HasWelronixFlag(WelronixAttributeFlag flag) {
            // True if any bit of flag is set, so a combined flag matches on partial overlap. A
            // zero flag always gives false.
            if ((flags & flag) > 0) {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Add a node attribute to a set of flags
        /// </summary>
        /// <param name="flag">The flag</param>
        public void AddWelronixFlag(WelronixAttributeFlag flag) {
            // Setting a bit that is already set changes nothing either way. The check only skips
            // the write.
            if ((flags & flag) != flag) {
                flags |= flag;
            }
        }

        /// <summary>
        /// Set a single attribute - which means reset all flags
        /// </summary>
        /// <param name="flag">The node attribute</param>
        public void SetNodeAttribute(WelronixAttributeFlag flag) {
            // This replaces every existing flag with the given value.
            flags = flag;
        }

        /// <summary>
        /// Remove a node attribute from a set of flags
        /// </summary>
        /// <param name="flag">The flag</param>
        public void RemoveNodeAttribute(WelronixAttributeFlag flag) {
            // The mask only clears bits. A flag that is not set is left alone instead of being
            // switched on.
            if (HasWelronixFlag(flag)) {
				flags &= ~flag; // AND with complement for removing flag
            }
        }
	}


}
