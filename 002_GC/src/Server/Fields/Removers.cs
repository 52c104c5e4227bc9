namespace GC.Server.Fields;

// who may remove a field
public enum Removers
{
    Everyone,              // anyone
    CreatorOrAdmin,        // creator and administrator
    CreatorGuildLeadersOrAdmin, // creator, the guilds' leaders and administrators
    AdminOnly              // only administrators
}
