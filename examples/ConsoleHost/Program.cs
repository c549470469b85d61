namespace ConsoleHost
{
    // Does the host's part of console mode, as Program.Main does when Environment.UserInteractive is true
    // (a Windows console); Mono on Linux never reports that, so this example starts it here.
    internal static class Program
    {
        private static void Main(string[] args)
        {
            LW_Server.BTD200 service = new LW_Server.BTD200(args);
            service.StartWaitConsoleStop(args);
        }
    }
}
