/*
 * Lists six mob stances with explicit values 0 through 5.
 */
namespace TameGuildWars;

public enum GuildMobStance
{
    Guard = 0,
    Stay = 1,
    GuardWard = 2,
    Follow = 3,
    FollowAttack = 4,
    Static = 5
}
