/*
 * Immutable settings records nested in App: serial and Modbus client snapshots, each keyed by
 * ClientKey with an enable flag and sort order, plus route snapshots naming a target transport and
 * client key.
 */
using System.Windows;

namespace DalraRa;
public partial class App : Application
{
    /// <summary>
    /// Port settings stay strings, so parsing and range checks fall to the reader; ServiceAutoStart
    /// is false when omitted.
    /// </summary>
    internal sealed record SerialFeatureSnapshot(
        string ClientKey,
        string AppCallLabel,
        string MesUuid,
        string SerialInterface,
        string ComPort,
        string Baudrate,
        string DataBits,
        string StopBits,
        string Parity,
        string ReadTimeout,
        string WriteTimeout,
        bool IsEnabled,
        int SortOrder,
        bool ServiceAutoStart = false);

    /// <summary>
    /// Record equality compares Tags with the list's own Equals, which for ordinary lists means by
    /// reference.
    /// </summary>
    internal sealed record ModbusClientSnapshot(
        string ClientKey,
        string AppCallLabel,
        string MesUuid,
        string IpAddress,
        string Port,
        string SlaveId,
        string AddressList,
        System.Collections.Generic.IReadOnlyList<TcpClientTagSnapshot> Tags,
        bool IsEnabled,
        int SortOrder,
        bool ServiceAutoStart = false);

    internal sealed partial record AppCallRouteSnapshot(
        string RouteLabel,
        string TargetTransport,
        string TargetClientKey,
        bool IsEnabled,
        int SortOrder);
}
