/*
 * Runs the headless runner when the arguments ask for it and returns its exit code; otherwise
 * shows the launcher window and returns 0.
 */
namespace LanraDor;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        if (HeadlessRunner.ShouldRun(args))
        {
            return HeadlessRunner.RunAsync(args).GetAwaiter().GetResult();
        }

        Application.Run(new LauncherForm());
        return 0;
    }
}
