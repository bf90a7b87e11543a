/*
 * Declares an attribute with no constructor arguments; every value is set through its named
 * properties.
 */
using System;

namespace Galnelor.ValneLix.Activities
{

    public class AlvotoActivityAttributes : Attribute
    {
        public AlvotoActivityAttributes()
        { }
        public string description { get; set; }
        public bool required { get; set; }
        /// <summary>
        /// Held only as text; this class never compiles or checks the pattern.
        /// </summary>
        public string validationRegExp { get; set; }
        public string value { get; set; }
        public bool visible { get; set; }
        public string autoCompleteServiceURI { get; set; }
    }
}
