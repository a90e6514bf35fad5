/*
 * Position options for the nagashi axis: first, second, or both.
 */
namespace GalreMex.Services.ExpectedValue.Models;

public enum NagashiAxis
{
    First,
    Second,
    FirstAndSecond,
}
