using System.ServiceProcess;

namespace WeldeNor.Installer;

/// <summary>Windowsin taustatulostuspalvelu (Spooler), jonka kautta tulostin asennetaan.</summary>
internal static class PrintSpooler
{
    private const string ServiceName = "Spooler";
    private static readonly TimeSpan StatusTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Starts the spooler when it is stopped. A disabled or unstartable spooler stops the install
    /// before anything is changed.
    /// </summary>
    public static void EnsureUsable(InstallerProgress progress)
    {
        try
        {
            using var service = new ServiceController(ServiceName);
            if (service.StartType == ServiceStartMode.Disabled)
                throw new InstallerException(
                    "Windowsin tulostuspalvelu (Taustatulostus) on poistettu käytöstä, joten tulostinta \"WeldeNor PDF\" ei voi asentaa. " +
                    "Ota palvelu käyttöön (Palvelut > Taustatulostus > Käynnistystyyppi: Automaattinen) ja aja asennus uudelleen.",
                    FailureState.Unchanged);
            if (service.Status == ServiceControllerStatus.Running)
                return;

            progress.Log($"Tulostuspalvelun tila {service.Status}; käynnistetään.");
            if (service.Status is ServiceControllerStatus.Stopped or ServiceControllerStatus.Paused)
                service.Start();
            service.WaitForStatus(ServiceControllerStatus.Running, StatusTimeout);
            progress.Log("Tulostuspalvelu käynnissä.");
        }
        catch (Exception e) when (e is not InstallerException)
        {
            progress.Log("Tulostuspalvelun käynnistys epäonnistui: " + e);
            throw new InstallerException(
                "Windowsin tulostuspalvelu (Taustatulostus) ei käynnistynyt, joten tulostinta \"WeldeNor PDF\" ei voi asentaa. " +
                "Käynnistä tietokone uudelleen ja aja asennus uudelleen.", FailureState.Unchanged, e);
        }
    }

    /// <summary>
    /// Stops the spooler, so it holds no port monitor DLL or printer process open, until the
    /// returned object is disposed; it then starts the spooler and the services that depend on it
    /// again, if they were running.
    /// </summary>
    public static IDisposable Pause(InstallerProgress progress)
    {
        using var service = new ServiceController(ServiceName);
        if (service.Status is ServiceControllerStatus.Stopped)
            return new Resume([], progress);

        // Stop() stops the dependent services first; they are restarted with the spooler.
        string[] running = service.DependentServices
            .Where(d => d.Status == ServiceControllerStatus.Running)
            .Select(d => d.ServiceName)
            .Prepend(ServiceName)
            .ToArray();
        progress.Log("Pysäytetään tulostuspalvelu.");
        if (service.Status != ServiceControllerStatus.StopPending)
            service.Stop();
        service.WaitForStatus(ServiceControllerStatus.Stopped, StatusTimeout);
        return new Resume(running, progress);
    }

    private sealed class Resume(string[] services, InstallerProgress progress) : IDisposable
    {
        private bool _disposed;

        public void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;
            // The spooler comes first, since the dependent services need it running.
            foreach (string name in services)
            {
                try
                {
                    using var service = new ServiceController(name);
                    if (service.Status is ServiceControllerStatus.Stopped)
                        service.Start();
                    service.WaitForStatus(ServiceControllerStatus.Running, StatusTimeout);
                    progress.Log($"Palvelu {name} käynnistetty uudelleen.");
                }
                catch (Exception e)
                {
                    // Dispose runs in a finally block; throwing here would hide the original error.
                    progress.Log($"Palvelun {name} käynnistys epäonnistui: {e.Message}");
                }
            }
        }
    }
}
