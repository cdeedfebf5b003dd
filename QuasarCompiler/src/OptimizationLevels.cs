/*
 * Four optimization levels, numbered 0 to 3; Off is 0, the default value.
 */
namespace Quasar.Compiler
{
    public enum OptimizationLevels
    {
        Off,
        Basic,
        Moderate,
        Full
    }
}
