/*
 * Starts the application: it sets up logging, reads the command line, and then either runs an
 * unattended scan, report or both and exits, or shows the main window. For the window it changes
 * Internet Explorer page setup values in the current user's registry, and the finally block writes
 * back the values it read before. Errors on that path are logged as fatal and are not rethrown.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Serilog;
using Microsoft.Win32;
using Serilog.Events;

namespace LormeRex
{
    internal static class Program
    {
        private const string InternetExplorerPageSetup = @"Software\Microsoft\Internet Explorer\PageSetup";

        /// <summary>
        ///     The main entry point for the application.
        /// </summary>
        [STAThread]
        private static void Main(string[] args)
        {
            // The log file lives in the data folder, so the folder must exist before the logger is
            // built.
            Directory.CreateDirectory(Configuration.DataFolder);
            // Debug output gets every level and the file gets Debug and above, capped at
            // 1024*1024*1024 = 1,073,741,824 bytes; disposing the logger when the using ends
            // flushes the file.
            using (var logger = new LoggerConfiguration()
                               .MinimumLevel.Verbose()
                               .WriteTo.Debug(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
                               .WriteTo.File(Path.Combine(Configuration.DataFolder, $"{Application.ProductName}.log"),
                                    LogEventLevel.Debug,
                                    "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                                    fileSizeLimitBytes: 1024 * 1024 * 1024)
                               .CreateLogger())
            {
                // Declared outside the try so the finally block can restore them; they stay null
                // in the unattended paths, so nothing is written back there.
                object printBackground = null;
                object header = null;
                object footer = null;
                logger.Debug($"{Application.ExecutablePath} {string.Join(" ", args)}");
                // Made the global logger, so classes logging through the static Log, such as the
                // verifier, write to the same sinks.
                Log.Logger = logger;
                try
                {
                    var autoReport = false;
                    var autoScan = false;
                    var noClean = false;
                    string rootDirectory = null;
                    string outputFolder = null;
                    // Switches accept / or - in any case; any other argument becomes the root
                    // directory, and if there are several the last one wins.
                    foreach (var argument in args)
                    {
                        if (argument.Equals("/autoreport", StringComparison.OrdinalIgnoreCase) ||
                            argument.Equals("-autoreport", StringComparison.OrdinalIgnoreCase))
                        {
                            autoReport = true;
                        }
                        else if (argument.Equals("/autoscan", StringComparison.OrdinalIgnoreCase) ||
                                 argument.Equals("-autoscan", StringComparison.OrdinalIgnoreCase))
                        {
                            autoScan = true;
                        }
                        else if (argument.Equals("/noclean", StringComparison.OrdinalIgnoreCase) ||
                                 argument.Equals("-noclean", StringComparison.OrdinalIgnoreCase))
                        {
                            noClean = true;
                        }
                        else if (argument.StartsWith("/outputpath=", StringComparison.OrdinalIgnoreCase) ||
                                 argument.StartsWith("-outputpath=", StringComparison.OrdinalIgnoreCase))
                        {
                            // "/outputpath=C:\Out" yields "C:\Out"; the colon form takes the text
                            // after the first colon, so "-outputpath:C:\Out" also yields "C:\Out".
                            outputFolder = argument.Substring(argument.IndexOf("=", StringComparison.Ordinal) + 1);
                        }
                        else if (argument.StartsWith("/outputpath:", StringComparison.OrdinalIgnoreCase) ||
                                 argument.StartsWith("-outputpath:", StringComparison.OrdinalIgnoreCase))
                        {
                            outputFolder = argument.Substring(argument.IndexOf(":", StringComparison.Ordinal) + 1);
                        }
                        else
                        {
                            rootDirectory = argument;
                        }
                    }

                    if (autoScan)
                    {
                        var converter = new MsiConverter
                        {
                            AutoScan = true,
                            OutputFolder = outputFolder,
                            RootDirectory = rootDirectory,
                            SkipCleanTemp = noClean
                        };
                        // Runs on this thread, so the scan finishes before any report window
                        // opens.
                        converter.Start(false);
                    }

                    if (autoReport)
                    {
                        var main = new FormMain
                        {
                            AutoGenerateReport = true
                        };

                        main.ShowDialog();
                    }

                    // Either unattended mode exits here without touching the registry or opening
                    // the main window.
                    if (autoReport | autoScan)
                    {
                        return;
                    }

                    const bool makeChanges = true;
                    // A missing key leaves pageSetup null, and every read and write below is
                    // skipped.
                    using (var pageSetup = Registry.CurrentUser.OpenSubKey(InternetExplorerPageSetup, makeChanges))
                    {
                        printBackground = pageSetup?.GetValue("Print_Background");
                        header = pageSetup?.GetValue("header");
                        footer = pageSetup?.GetValue("footer");

                        // Turns on background printing, blanks the header and puts the page number
                        // and page count in the footer.
                        pageSetup?.SetValue("Print_Background", "yes");
                        pageSetup?.SetValue("header", string.Empty);
                        pageSetup?.SetValue("footer", @"&bPage &p of &P&b");
                    }

                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    Application.Run(new FormMain());
                }
                catch (Exception ex)
                {
                    Log.Fatal(ex, "Something went very, very wrong");
                }
                finally
                {
                    // Only values that were read as non-null are written back.
                    using (var pageSetup = Registry.CurrentUser.OpenSubKey(InternetExplorerPageSetup, true))
                    {
                        if (printBackground != null) pageSetup?.SetValue("Print_Background", printBackground);
                        if (header != null) pageSetup?.SetValue("header", header);
                        if (footer != null) pageSetup?.SetValue("footer", footer);
                    }
                }
            }
        }
    }
}
