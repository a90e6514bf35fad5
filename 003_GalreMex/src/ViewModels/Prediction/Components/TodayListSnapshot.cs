/*
 * Holds a race date and its read-only list of today-list items.
 */
using System;
using System.Collections.Generic;

namespace GalreMex.ViewModels.Prediction.Components;

public sealed record TodayListSnapshot(DateTime? RaceDate, IReadOnlyList<TodayListItem> Items);
