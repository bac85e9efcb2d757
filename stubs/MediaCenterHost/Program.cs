// Stand-in for the media-centre host program, doing the host's part and no more (see Host):
// it launches the add-in and then takes the user's commands from the console.
using System;

namespace MediaCenterHost
{
    static class Program
    {
        static void Main()
        {
            Host host = new Host(Console.Out);
            host.LaunchAddIn();
            Console.WriteLine("Commands: show [path] | <path> | <path> <n> | <path> = <text> | back | answer yes|no | stop | quit");
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                host.Execute(line.Trim());
            }
            host.Close();
            Microsoft.MediaCenter.UI.Application.Stop();
        }
    }
}
