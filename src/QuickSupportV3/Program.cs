using System;
using System.Windows.Forms;

namespace QuickSupportV3
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            AppConfig.Initialize(args);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
