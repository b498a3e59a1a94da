/*
 * Builds and applies access-control lists for the data folder, the inbox folder and admin-only
 * folders. Every list is protected, so rules from the parent folder are dropped and only the rules
 * added here apply. SYSTEM and Administrators always get full control. The data folder adds read
 * access for Users, while the inbox lets Users list it and create files in it; through the Creator
 * Owner rule, each creator gets full control of what they create. Apply creates both folders
 * before setting their lists.
 */
using System.Security.AccessControl;
using System.Security.Principal;
using System.Runtime.Versioning;

namespace WeldeNor.Installer;

/// <summary>
/// Datakansion ja saapuvien kansion käyttöoikeudet.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class DataFolderSecurity
{
    private static readonly SecurityIdentifier LocalSystem =
        new(WellKnownSidType.LocalSystemSid, null);
    private static readonly SecurityIdentifier Administrators =
        new(WellKnownSidType.BuiltinAdministratorsSid, null);
    private static readonly SecurityIdentifier Users =
        new(WellKnownSidType.BuiltinUsersSid, null);
    private static readonly SecurityIdentifier CreatorOwner =
        new(WellKnownSidType.CreatorOwnerSid, null);
    private const InheritanceFlags ContainersAndObjects =
        InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;

    /// <summary>
    /// setOwner is passed on to the base list; when it is false, the list carries no owner, so each
    /// folder's current owner stays.
    /// </summary>
    public static void Apply(string dataDir, string inboxDir, InstallerProgress progress, bool setOwner = true)
    {
        Directory.CreateDirectory(dataDir);
        Directory.CreateDirectory(inboxDir);

        // SetAccessControl also replaces the list on folders that already existed, so running this
        // again restores the rights set here.
        new DirectoryInfo(dataDir).SetAccessControl(CreateDataDirSecurity(setOwner));
        new DirectoryInfo(inboxDir).SetAccessControl(CreateInboxSecurity(setOwner));

        progress.Log($"Käyttöoikeudet asetettu: {dataDir} ja {inboxDir}.");
    }

    /// <summary>Datakansio: SYSTEM ja Administrators täysin oikeuksin, Users vain luku- ja suoritusoikeudella.</summary>
    public static DirectorySecurity CreateDataDirSecurity(bool setOwner)
    {
        DirectorySecurity security = CreateProtectedBase(setOwner);
        security.AddAccessRule(new FileSystemAccessRule(
            Users,
            FileSystemRights.ReadAndExecute,
            ContainersAndObjects,
            PropagationFlags.None,
            AccessControlType.Allow));
        return security;
    }

    /// <summary>
    /// Saapuvien kansio: Users saa listata kansion ja luoda siihen tiedostoja; oikeus ei periydy, ja luodut tiedostot saavat CreatorOwner-oikeudet.</summary>
    public static DirectorySecurity CreateInboxSecurity(bool setOwner)
    {
        DirectorySecurity security = CreateProtectedBase(setOwner);
        // With InheritanceFlags.None, the Users rights apply only to the inbox folder itself.
        // Files created there get only the SYSTEM, Administrators and Creator Owner entries, so a
        // user can add files but gets no rights to files that other users created.
        security.AddAccessRule(new FileSystemAccessRule(
            Users,
            FileSystemRights.ListDirectory | FileSystemRights.CreateFiles
                | FileSystemRights.ReadExtendedAttributes | FileSystemRights.ExecuteFile
                | FileSystemRights.ReadAttributes | FileSystemRights.ReadPermissions
                | FileSystemRights.Synchronize,
            InheritanceFlags.None,
            PropagationFlags.None,
            AccessControlType.Allow));
        return security;
    }

    /// <summary>Luo kansion, johon on pääsy vain SYSTEMillä ja Administratorsilla; kansio luodaan suoraan suojattuna.</summary>
    public static void CreateAdminOnlyDirectory(string path)
    {
        DirectorySecurity security = new();
        // Protection without preserving inheritance means the parent's rules are neither applied
        // nor copied in.
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        security.AddAccessRule(new FileSystemAccessRule(
            LocalSystem,
            FileSystemRights.FullControl,
            ContainersAndObjects,
            PropagationFlags.None,
            AccessControlType.Allow));
        security.AddAccessRule(new FileSystemAccessRule(
            Administrators,
            FileSystemRights.FullControl,
            ContainersAndObjects,
            PropagationFlags.None,
            AccessControlType.Allow));
        new DirectoryInfo(path).Create(security);
    }

    /// <summary>Suojattu pohja ilman perintää: SYSTEM, Administrators ja CreatorOwner täysin oikeuksin; omistajaksi tarvittaessa Administrators.</summary>
    private static DirectorySecurity CreateProtectedBase(bool setOwner)
    {
        DirectorySecurity security = new();
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        if (setOwner)
            security.SetOwner(Administrators);

        security.AddAccessRule(new FileSystemAccessRule(
            LocalSystem,
            FileSystemRights.FullControl,
            ContainersAndObjects,
            PropagationFlags.None,
            AccessControlType.Allow));
        security.AddAccessRule(new FileSystemAccessRule(
            Administrators,
            FileSystemRights.FullControl,
            ContainersAndObjects,
            PropagationFlags.None,
            AccessControlType.Allow));
        // With InheritOnly, this entry has no effect on the folder itself. It is copied to new
        // children, where the creating account takes the Creator Owner's place.
        security.AddAccessRule(new FileSystemAccessRule(
            CreatorOwner,
            FileSystemRights.FullControl,
            ContainersAndObjects,
            PropagationFlags.InheritOnly,
            AccessControlType.Allow));
        return security;
    }
}
