using System.Windows;

namespace BrileNoGui
{
    public partial class App : Application
    {
        /// <summary>
        /// The first command-line argument, a folder to hash at start; else null.
        /// </summary>
        public string Param { get; private set; }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            Param = e.Args.Length > 0 ? e.Args[0] : null;
        }
    }
}
