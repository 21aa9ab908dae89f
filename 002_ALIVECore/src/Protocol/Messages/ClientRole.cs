namespace ALIVE.Core.Protocol.Messages;

/// <summary>Which client a session speaks for; travels as one byte (<see cref="ClientRoles"/>).</summary>
public enum ClientRole : byte
{
    Player = 1,
    Admin = 2,

    AdminClient = Admin,
    AliveAdmin = Admin,
}
