using System.Diagnostics;

namespace Apps2Samsung.Helpers.Core;

public static class ProcessHelper
{
    /// <summary>Ends every process named exactly sdb or sdb.exe: another sdb server that holds the TV.</summary>
    public static void KillSdbServers()
    {
        foreach (var process in Process.GetProcessesByName("sdb").Concat(Process.GetProcessesByName("sdb.exe")))
        {
            using (process)
            {
                try
                {
                    process.Kill();
                    process.WaitForExit(3000);
                }
                catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
                {
                    // Gone already, or not ours to end.
                }
            }
        }
    }
}
