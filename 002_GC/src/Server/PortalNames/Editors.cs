namespace GC.Server.PortalNames;

// who may change a portal's name
public enum Editors
{
    Admins,
    Everyone
}
