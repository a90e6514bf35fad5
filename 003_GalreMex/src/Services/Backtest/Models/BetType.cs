/*
 * Bet kinds that backtest predictions and strategies can refer to.
 */
namespace GalreMex.Services.Backtest.Models;

public enum BetType
{
    Win,
    Place,
    Quinella,
    Wide,
    Exacta,
    Trio,
    Trifecta,
}
