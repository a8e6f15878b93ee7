using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using CyvaBex.InformationProvider;
using log4net;
using log4net.Config;

namespace CyvaBex; 

public class PelviViaLoader
{
    private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    public static int Main(string[] args)
    {
        XmlConfigurator.Configure(new FileInfo(ConfigurationManager.AppSettings["log4net.Config"]));

        FileInfo appSpecificLoggingFileInfo =
            new FileInfo(ConfigurationManager.AppSettings["log4netApp.Config"]);
        if (appSpecificLoggingFileInfo.Exists)
        {
            XmlConfigurator.Configure(appSpecificLoggingFileInfo);
            Log.Debug(
                "Main(): Load additional log4net configuration file: " + appSpecificLoggingFileInfo.FullName);
        }

        Log.Info("Main(): Example Hub .NET ConnectorHost");

        var sParameter = "";
        for (var i = 1; i <= args.Length; i++)
        {
            sParameter = sParameter + "[" + (i).ToString() + "]  " + args[i - 1] + "  ";
        }

        Console.WriteLine(sParameter);

        Log.Info("Main(): Parameters: " + sParameter);

        string sLibraryFilename = string.Empty, ipAddressConnectorApp = string.Empty;
        try
        {
            ParseCommandLine(args, out sLibraryFilename, out ipAddressConnectorApp);
        }
        catch (Exception ex)
        {
            var sError = "Main(): Failed to parse command line: " + ex.Message;
            Log.Error(sError);
            Console.WriteLine(sError);
            return 1;
        }

        if (!IPAddress.TryParse(ipAddressConnectorApp, out var connectorAppIp))
        {
            var sError = "Main(): Failed to parse IPAddress: " + ipAddressConnectorApp;
            Log.Error(sError);
            return 1;
        }

        try
        {
            using var host = new CyvaBex(connectorAppIp, 52162);
            
            try
            {
                host.Load(sLibraryFilename);
            }
            catch (Exception ex)
            {
                Log.Fatal("Main(): Failed to load app: " + ex.Message);
                return 1;
            }

            Log.Info("Main(): App loaded successfully");


            try
            {
                Monitor.Enter(host.AppStateLocker);
                while (host.AppState != AppState.Exit)
                {
                    Monitor.Wait(host.AppStateLocker);
                }
            }
            finally
            {
                Monitor.Exit(host.AppStateLocker);
            }
        }
        catch (Exception e)
        {
            Log.Fatal(e.Message);
            return 1;
        }

        return 0;
    }
    
    /// <summary>
    /// Parses the command line arguments.
    /// </summary>
    /// <param name="args">The arguments.</param>
    /// <param name="sLibraryFilename">The library filename to load.</param>
    /// <param name="ipAddressConnectorApp">The ip address of the connector app.</param> 
    private static void ParseCommandLine(string[] args, out string sLibraryFilename, out string ipAddressConnectorApp)
    {
        if (args.Length < 1 || args.Length > 3)
        {
            throw new ArgumentException($"Expected one or two arguments, got {args.Length}", nameof(args));
        }

        // First parameter: App filename
        sLibraryFilename = args[0];

        // Second or third parameter: ip address of the connector app
        ipAddressConnectorApp = "127.0.0.1";
        if (args.Length >= 2)
        {
            if (!args[1].Contains('.'))
            {
                Log.Warn($"Obsolete logical KNX device ID '{args[1]}' detected. Please omit it.");
                if (args.Length >= 3)
                {
                    ipAddressConnectorApp = args[2];
                }
            }
            else
            {
                // Seems to be an ip address
                ipAddressConnectorApp = args[1];
            }
        }

        if (ipAddressConnectorApp == "127.0.0.1")
        {
            Log.Info("IpAddressConnectorApp not specified, set to 127.0.0.1");
        }
    }
}
