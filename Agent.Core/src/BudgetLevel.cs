/*
 * Three budget states, valued 0 to 2: Within, Warning and Over.
 */
namespace Agent.Core;

public enum BudgetLevel
{
    Within = 0,
    Warning = 1,
    Over = 2,
}
