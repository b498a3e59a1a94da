namespace WeldeNor.Core.Updates;

/// <summary>Päivityksen vaihe tilatiedostossa. Checking–Replacing ovat kesken, muut ovat lopputiloja.</summary>
public enum UpdateState
{
   Checking,
   Downloading,
   Verifying,
   Installing,
   Replacing,
   Installed,
   Reinstalled,
   UpToDate,
   Deferred,
   Disabled,
   DisabledByPolicy,
   Failed
}
