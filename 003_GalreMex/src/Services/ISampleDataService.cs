/*
 * Fills DataTable instances with sample horse or race rows; one variant builds horse rows from a
 * given race, its horses and its odds.
 */
using System.Data;
using JvLinkWrapper.Models;

namespace GalreMex.Services;

public interface ISampleDataService
{
    void FillHorseSampleData(DataTable table);
    void FillHorseSampleDataForRace(DataTable table, RA race, IReadOnlyList<SE> horses, O1 o1);
    void FillRaceSampleData(DataTable table);
}
