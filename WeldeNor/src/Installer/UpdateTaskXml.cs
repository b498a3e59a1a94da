using System.Xml.Linq;
using WeldeNor.Core.Updates;

namespace WeldeNor.Installer;

/// <summary>
/// Tehtävänhallinnan XML päivitysohjelman tehtäville: ajastettu tehtävä kerran päivässä
/// (<see cref="AutoUpdate.BackgroundArgument"/>) tai pyynnöstä ajettava (<see cref="AutoUpdate.NowArgument"/>).
/// </summary>
internal static class UpdateTaskXml
{
    private static readonly XNamespace Ns = "http://schemas.microsoft.com/windows/2004/02/mit/task";

    /// <summary>
    /// SYSTEM and administrators have full control; authenticated users may read and run the
    /// tasks, because the application starts them with schtasks /Run as the signed-in user.
    /// </summary>
    private const string SecurityDescriptor = "D:(A;;FA;;;SY)(A;;FA;;;BA)(A;;GRGX;;;AU)";

    public static string Build(string updaterExe, bool scheduled)
    {
        var triggers = new XElement(Ns + "Triggers");
        if (scheduled)
        {
            // Once a day with a random delay, so the update service does not get every machine at
            // once; StartWhenAvailable below catches up a run missed while the machine was off.
            triggers.Add(new XElement(Ns + "CalendarTrigger",
                new XElement(Ns + "StartBoundary", "2026-01-01T09:00:00"),
                new XElement(Ns + "RandomDelay", "PT4H"),
                new XElement(Ns + "ScheduleByDay", new XElement(Ns + "DaysInterval", 1))));
        }

        var doc = new XDocument(
            new XDeclaration("1.0", "UTF-16", null),
            new XElement(Ns + "Task", new XAttribute("version", "1.2"),
                new XElement(Ns + "RegistrationInfo",
                    new XElement(Ns + "Author", AutoUpdate.ProductName),
                    new XElement(Ns + "Description", scheduled
                        ? "Tarkistaa ja asentaa WeldeNorin päivitykset."
                        : "Tarkistaa WeldeNorin päivitykset heti, kun ohjelma pyytää."),
                    new XElement(Ns + "SecurityDescriptor", SecurityDescriptor)),
                triggers,
                new XElement(Ns + "Principals",
                    new XElement(Ns + "Principal", new XAttribute("id", "Author"),
                        new XElement(Ns + "UserId", "S-1-5-18"),
                        new XElement(Ns + "RunLevel", "HighestAvailable"))),
                new XElement(Ns + "Settings",
                    new XElement(Ns + "MultipleInstancesPolicy", "IgnoreNew"),
                    new XElement(Ns + "DisallowStartIfOnBatteries", false),
                    new XElement(Ns + "StopIfGoingOnBatteries", false),
                    new XElement(Ns + "AllowHardTerminate", true),
                    new XElement(Ns + "StartWhenAvailable", scheduled),
                    new XElement(Ns + "RunOnlyIfNetworkAvailable", scheduled),
                    new XElement(Ns + "AllowStartOnDemand", true),
                    new XElement(Ns + "Enabled", true),
                    new XElement(Ns + "Hidden", false),
                    new XElement(Ns + "ExecutionTimeLimit", "PT1H")),
                new XElement(Ns + "Actions", new XAttribute("Context", "Author"),
                    new XElement(Ns + "Exec",
                        new XElement(Ns + "Command", updaterExe),
                        new XElement(Ns + "Arguments", scheduled ? AutoUpdate.BackgroundArgument : AutoUpdate.NowArgument),
                        new XElement(Ns + "WorkingDirectory", Path.GetDirectoryName(updaterExe))))));

        // XDocument.ToString leaves the declaration out; schtasks reads the file as UTF-16 either way.
        return doc.Declaration + Environment.NewLine + doc;
    }
}
