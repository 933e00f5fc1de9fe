// Stand-in for the calling program, which is not part of this project. Under Mono a FileShare.None
// open is refused only within one process, so this holds WorkDir/RTFConvert.lock and runs rtf2html's
// own Main in the same process. A line on standard input, or its end, releases the lock.
using System;
using System.IO;
using System.Threading;

class Caller
{
    static void Main(string[] args)
    {
        string workDir = args[1];
        Directory.CreateDirectory(workDir);
        FileStream lockFile = new FileStream(Path.Combine(workDir, "RTFConvert.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);

        Thread releaseThread = new Thread(() =>
        {
            Console.In.ReadLine();
            lockFile.Dispose();
        });
        releaseThread.IsBackground = true;
        releaseThread.Start();

        AppDomain.CurrentDomain.ExecuteAssembly(args[0], new[] { workDir });
        Environment.Exit(Environment.ExitCode);
    }
}
