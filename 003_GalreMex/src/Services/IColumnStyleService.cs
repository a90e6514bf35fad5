/*
 * Maps a role string to the ColumnStyleInfo used for a column.
 */
using System.Windows;

namespace GalreMex.Services;

public interface IColumnStyleService
{
    ColumnStyleInfo GetStyleInfo(string role);
}
