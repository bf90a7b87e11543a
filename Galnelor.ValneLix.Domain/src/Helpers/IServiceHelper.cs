/*
 * Declares a Service list lookup with refresh and orderable-only flags, defaulting to false and
 * true.
 */
using System.Collections.Generic;

namespace Galnelor.ValneLix.Domain.Helpers
{
    public interface IServiceHelper
    {
        List<Service> GetCachedAuthorizedServices(bool forceRefresh = false, bool returnOnlyOrderableServices = true);
    }
}
