/*
 * Names two away states: Sleep as 0 and Locked as 1.
 */
namespace Agent.Core;

public enum AwayKind
{
    Sleep = 0,
    Locked = 1,
}
