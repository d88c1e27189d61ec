using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using Mirah.App.Views;
using Mirah.Core.Data;
using Mirah.Core.Services;
using Serilog;

namespace Mirah.App
{
    /// <summary>
    /// The program's start: logging and the database in the user's local application data, one
    /// <see cref="Core.Services.PairManager"/>, and a main window showing the dashboard.
    /// </summary>
    public partial class App : Application
    {
        /// <summary>Gets the pair manager, once the app has started.</summary>
        public static PairManager? PairManager { get; private set; }

        /// <summary>Gets the database, once the app has started.</summary>
        public static MirahDbContext? Database { get; private set; }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            var dataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Mirah");
            Directory.CreateDirectory(dataFolder);
            Log.Logger = new LoggerConfiguration()
                .WriteTo.File(Path.Combine(dataFolder, "logs", "mirah-.log"), rollingInterval: RollingInterval.Day)
                .CreateLogger();
            Log.Information("Mirah starting");

            Database = new MirahDbContext(Path.Combine(dataFolder, "mirah.db"));
            PairManager = new PairManager(Database);

            MainWindow = new Window
            {
                Title = "Mirah",
                Width = 1000,
                Height = 760,
                Background = new SolidColorBrush(Color.FromRgb(0x1E, 0x1E, 0x1E)),
                Content = new DashboardPage()
            };
            MainWindow.Show();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            PairManager?.StopAll();
            Log.Information("Mirah exiting");
            Log.CloseAndFlush();
            base.OnExit(e);
        }
    }
}
