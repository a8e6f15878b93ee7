using System;
using System.Collections.Generic;
using static IPelviViaLoaderInterfaces.IPelviViaConnector;

namespace FentaTo;

/// <summary>
/// All Ids which should be initialized with their actual value on startup.
/// </summary>
public class ValueInitializationHandler
{
    /// <summary>
    /// Dependency injected app connector instance.
    /// </summary>
    private readonly IPelviViaLoaderInterfaces.IPelviViaConnector _appConnector;

    /// <summary>
    /// The list with all CO IDs of this application.
    /// </summary>
    private readonly IList<uint> _coList = new List<uint>();

    /// <summary>
    /// The logging service.
    /// </summary>
    private static readonly log4net.ILog Logger =
        log4net.LogManager.GetLogger(typeof(PelviVia).FullName);

    /// <summary>
    /// Initializes a new instance of the <see cref="ValueInitializationHandler"/> class.
    /// These are the CO IDs which are defined in the app's xml file.
    /// </summary>
    public ValueInitializationHandler(IPelviViaLoaderInterfaces.IPelviViaConnector appConnector)
    {
        // The connector is stored even when null. ExecuteInitialization checks it again later, so
        // a null connector only skips the reads and does not fail construction.
        _appConnector = appConnector;

        if (appConnector is null)
        {
            Logger.Error("App connector instance is null.");
        }
    }

    /// <summary>
    /// Add this Id to the list of initialization Ids.
    /// </summary>
    /// <param name="coId">Co Id to initialize (read from bus).</param>
    public void AddInitializeCo(uint coId)
    {
        // Failures are logged and then rethrown, so a caller never loses a CO silently. Duplicate
        // IDs are not filtered and would be requested twice.
        try
        {
            _coList.Add(coId);
            Logger.Debug($"AddInitializeCo: CO ID {coId} added.");
        }
        catch (NotSupportedException)
        {
            Logger.Error($"Invoked method is not supported, so add CO ID {coId} failed.");
            throw;
        }
        catch (Exception ex)
        {
            Logger.Error($"Add CO ID {coId} failed with exception {ex.Message}");
            throw;
        }
    }

    /// <summary>
    /// Do the initialization (read all Values defined in the initialization list).
    /// </summary>
    public void ExecuteInitialization()
    {
        // Without a connector, no read request goes out for any registered CO.
        if (_appConnector is null)
        {
            Logger.Error("App connector instance is null, so ignore initialization.");
            return;
        }

        // Requests are sent in the order the IDs were added. A failing CO is logged as a warning,
        // and the loop goes on with the remaining IDs.
        foreach (var coId in _coList)
        {
            try
            {
                _appConnector?.SendValueReadRequest(coId);
                Logger.Debug($"ExecuteInitialization: value read request for co ID {coId} was send.");
            }
            catch (ArgumentOutOfRangeException)
            {
                Logger.Warn($"ExecuteInitialization: The CO number {coId} is outside of the supported range.");
            }
            catch (Exception ex)
            {
                Logger.Warn($"ExecuteInitialization: value read request for co ID {coId} failed with exception {ex.Message}");
            }
        }
    }
}
