namespace PassPort {
    using System;
    using System.ServiceProcess;
    
    
    public class Program {
        /// <summary>
        /// No argument runs the service; /config and /about open their windows modally.
        /// </summary>
        [STAThread]
        static void Main(string[] args) {
            if (args.Length == 0) {
                ServiceBase.Run(new PassPortWinService());
            } else if (args[0] == "/config") {
                new ConfigPage().ShowDialog();
            } else if (args[0] == "/about") {
                new AboutDialog().ShowDialog();
            }
        }
    }
}
