/*
 * Guild rank codes in byte form, ascending from None at 0 to Leader at 100.
 */
namespace RenraDex.Core.Models.Entities;

public enum GuildMemberRank : byte
{
    None = 0,
    Member = 10,
    Supervisor = 30,
    Steward = 40,
    DeputyLeader = 50,
    Leader = 100
}
