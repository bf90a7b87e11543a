/*
 * Describes a stored data view: its kind, the time span it covers, the spacing of its samples and
 * the statistics it holds. Listeners are told the domain, path and name of each view that changes.
 */
using System;
using System.Data.Common;
using Welronix.Common;
using Welronix.Collection;
using System.Collections.Generic;
using Welronix.Xml;
using Welronix.Remote.Statistics;
using Welronix.Remote.Device;

namespace Welronix.Remote.Data
{
    /// <summary>
    /// Inventory is 1 and the rest count up from it, so ApplicationStatisticsView is 7 and 0 is not
    /// a named type.
    /// </summary>
    public enum DataViewType { Inventory=1, Application, DeviceView, DeviceSecurityView, DeviceProfileView, UserView, ApplicationStatisticsView }

    /// <summary>
    /// Periods and resolutions are lengths in seconds, e.g. Day = 86400 = 24 × 3600, and Month is
    /// 31 days (2678400).
    /// </summary>
    public enum ViewPeriod
    {
        None = 0,
        Hour = 3600,
        Day = 86400,
        Week = 604800,
        Month = 2678400
    }

    public enum ViewResolution
    {
        None = 0,
        Minute = 60,
        Hour = 3600,
        Day = 86400,
        Week = 604800
    }
    
    public interface IDataView : IXmlReadWrite, ICloneable
    {
        string Name { get; }

        string Domain { get; set; }

        string Path { get; }

        long Created { get; set; }

        DataViewType ViewType { get; }

        ViewPeriod Period { get; }

        ViewResolution Resolution { get; }

        List<Statistics.Statistics> Data { get; }
    }

    public interface IDataViewListener
    {
        void OnViewUpdate(string domain, string path, string name);
    }
}
