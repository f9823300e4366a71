/*
 * Lists the selectable settings screens, one value per settings area.
 */
namespace DalraRa;

public enum SettingsView
{
    AppEnvironment,
    AppMesMapping,
    ServiceAutoStart,
    LabelPrinter,
    AppCallRoute,
    Serial,
    Tcp,
    WebSocket,
    Modbus
}
