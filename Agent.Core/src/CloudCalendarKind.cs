/*
 * Tells apart two cloud calendar kinds: Microsoft as 0 and Google as 1.
 */
namespace Agent.Core;

public enum CloudCalendarKind
{
    Microsoft = 0,
    Google = 1,
}
