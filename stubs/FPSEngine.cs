// Stand-in for the native print engine, a host that can't be had here: it starts when the forms and
// fonts folders exist and logs one line per start, so that the library's calls can run.
using System;
using System.IO;

internal static unsafe class FPSEngine
{
    #region Methods
    public static bool Initialize(char* appName, char* logPath, char* formsPath, char* fontsPath)
    {
        bool started = Directory.Exists(new string(formsPath)) && Directory.Exists(new string(fontsPath));
        File.AppendAllText(new string(logPath), new string(appName) + (started ? " started" : " did not start") + Environment.NewLine);
        return started;
    }
    #endregion
}
