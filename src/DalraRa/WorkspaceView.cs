/*
 * Lists the top-level workspace screens, from log through help.
 */
namespace DalraRa;

public enum WorkspaceView
{
    Log,
    Status,
    Communication,
    Settings,
    Help
}
