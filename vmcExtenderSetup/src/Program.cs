using System;
using System.Windows.Forms;

namespace vmcExtenderSetup
{
    static class Program
    {
        /// <summary>
        /// The first argument is the extra timeout in seconds; missing or not a number counts as 0.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            int timeout = 0;
            if (args.Length > 0)
            {
                int.TryParse(args[0], out timeout);
            }
            Application.Run(new ExtenderSetupForm(timeout));
        }
    }
}
