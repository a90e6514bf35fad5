/*
 * Ways of choosing which bet combinations to show, from all to formation.
 */
namespace GalreMex.Services.ExpectedValue.Models;

public enum BetFilterMode
{
    All,
    Box,
    Nagashi,
    Formation,
}
