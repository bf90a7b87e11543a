namespace Galnelor.ValneLix.Domain 
{
    public class Structs
    {
        public Structs()
        {
        }

        /// <summary>
        /// This Struct contains all Variable Names for TransformParameter. 
        /// Can be Inherit for Overload.
        /// </summary>
        public struct TransformParameter
        {
            /// <summary>
            /// The Variable name for Request ID in TransformParameter
            /// </summary>
            public const string RequestId = "_REQUESTID_";

            /// <summary>
            /// The variable name for Requesting User ID in Transform Parameter
            /// </summary>
            public const string RequestingUserId = "_REQUESTINGUSERID_";
        }
    }
}
