namespace DalraRa;

internal sealed record ModbusAutoStartReadValue(
    string TagName,
    int Address,
    string FunctionCode,
    string DataType,
    string Value);

/// <summary>
/// Outcome of one auto-start read of a Modbus client; a failure carries no values.
/// </summary>
internal sealed record ModbusAutoStartReadResult(
    bool IsSuccess,
    string ClientKey,
    string Message,
    IReadOnlyList<ModbusAutoStartReadValue> Values)
{
    public static ModbusAutoStartReadResult Fail(string clientKey, string message)
    {
        return new ModbusAutoStartReadResult(false, clientKey, message, Array.Empty<ModbusAutoStartReadValue>());
    }

    public static ModbusAutoStartReadResult Success(string clientKey, IReadOnlyList<ModbusAutoStartReadValue> values)
    {
        return new ModbusAutoStartReadResult(true, clientKey, string.Empty, values);
    }
}
