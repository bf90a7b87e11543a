using System.Collections.Generic;
using Galnelor.ValneLix.Domain;

namespace Galnelor.ValneLix.AuthorizationModule.ItemAuthorization
{
    /// <summary>
    /// Common functions to collect item request details from the UI.
    /// </summary>
    public interface IItemAuthorization
    {
        /// <summary>
        /// Get set UI member list
        /// </summary>
        List<Member> Members { get; set; }
        
    }
}
