/*
 * Six continents, implicitly numbered 0 to 5 in declaration order, starting at Europe.
 */
namespace RaldaRex.Core;

public enum Continent
{
    Europe,
    NorthAmerica,
    SouthAmerica,
    Asia,
    Africa,
    Oceania,
}
