using System;
using System.Collections.Generic;

namespace Ralmenix.Shared;

internal sealed record LocalLabelPrinterRouteEntry(long Id, string RouteKey, string RouteName, string TemplateCode, string ResultMode, string PipeName, string JsFunction, string LocalDbKey, bool IsEnabled, int SortOrder);

internal sealed record LocalLabelPrinterFeatureSettings(bool IsEnabled, string ConnectionType, string IpAddress, string TransportMode, string TransportUrl, IReadOnlyList<LocalLabelPrinterRouteEntry> Routes)
{
    /// <summary>
    /// The store's own fallbacks for an app that has saved no settings.
    /// </summary>
    public static LocalLabelPrinterFeatureSettings Default { get; } = new(false, "usb", "", "none", "", Array.Empty<LocalLabelPrinterRouteEntry>());
}
