/*
 * Tabs of the expected value view: an overview, all bets, and one per bet kind.
 */
namespace GalreMex.Services.ExpectedValue.Models;

public enum BetTabKind
{
    Overview,
    AllBets,
    Tansho,
    Fukusho,
    Wakuren,
    Umaren,
    Wide,
    Umatan,
    Sanrenpuku,
    Sanrentan,
}
