/*
 * Builds a colon-separated DS command pairing each object name with a serial value for every row,
 * wrapped in STX and ETX. It also returns the bare text, a printable form with markers, and the
 * keys used.
 */
namespace DalraRa;

internal static class DalraRaLaserCommandBuilder
{
    private const char Stx = '\u0002';
    private const char Etx = '\u0003';

    public static LaserDsCommandBuildResult BuildDsCommand(IReadOnlyList<string> objNames, IReadOnlyList<string> serialValues)
    {
        if (objNames is null || objNames.Count == 0 || serialValues is null || serialValues.Count == 0)
        {
            return LaserDsCommandBuildResult.Empty;
        }

        List<string> tokens = new List<string> { "DS" };
        List<string> bindings = new List<string>();
        bool multipleRows = serialValues.Count >= 2;
        for (int rowIndex = 0; rowIndex < serialValues.Count; rowIndex++)
        {
            foreach (string objName in objNames)
            {
                // A 1-based row suffix is added only when there are two or more serials. Names A,B
                // with serials S1,S2 give DS:A_1:S1:B_1:S1:A_2:S2:B_2:S2, while S1 alone gives
                // DS:A:S1:B:S1.
                string messageKey = multipleRows ? $"{objName}_{rowIndex + 1}" : objName;
                bindings.Add(messageKey);
                tokens.Add(messageKey);
                tokens.Add(serialValues[rowIndex]);
            }
        }

        string commandText = string.Join(':', tokens);
        return new LaserDsCommandBuildResult(
            commandText,
            Stx + commandText + Etx,
            "<STX>" + commandText + "<ETX>",
            bindings.ToArray());
    }
}
