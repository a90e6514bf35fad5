/*
 * Bet kinds the edge finder works with, named in romanized Japanese.
 */
namespace GalreMex.Services.EdgeFinder.Models;

public enum EdgeBetType
{
    Tansho,
    Fukusho,
    Wakuren,
    Umaren,
    Wide,
    Umatan,
    Sanrenpuku,
    Sanrentan,
}
