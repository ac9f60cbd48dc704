/*
 * Four skater states with fixed values zero through three.
 */
namespace Skate
{
public enum SkateState
{
Ground = 0,
Air = 1,
Grind = 2,
Bail = 3,
}
}
