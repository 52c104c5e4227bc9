namespace GC.Server.Courier;

// the states of a cargo, in order
internal enum CargoState
{
    None,
    Waiting,
    Carried,
    Locked,
    Delivered
}
