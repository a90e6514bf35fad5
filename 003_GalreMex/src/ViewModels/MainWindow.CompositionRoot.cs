/*
 * Holds delegates for initializing and refreshing three child areas (prediction, Win5,
 * auto-voting) and for loading available years, and exposes each one as a method. All seven
 * delegates are required: the constructor throws ArgumentNullException for any null. Each method
 * just invokes its delegate and returns the delegate's Task as is. Call order, awaiting and error
 * handling are left to the caller.
 */
using System;
using System.Threading.Tasks;

namespace GalreMex.ViewModels
{
    // child 領域の初期化・再読込の手順をまとめて保持する。
    internal sealed class MainWindowChildLifecycle
    {
        /// <summary>
        /// Initialize and refresh are separate delegates per area. This lets a caller reload races
        /// without repeating initialization.
        /// </summary>
        private readonly Func<Task> _initializePredictionAsync;
        private readonly Func<Task> _initializeWin5Async;
        private readonly Func<Task> _initializeAutoVotingAsync;
        private readonly Action _loadAvailableYears;
        private readonly Func<Task> _refreshPredictionRacesAsync;
        private readonly Func<Task> _refreshWin5RacesAsync;
        private readonly Func<Task> _refreshAutoVotingRacesAsync;

        internal MainWindowChildLifecycle(
            Func<Task> initializePredictionAsync,
            Func<Task> initializeWin5Async,
            Func<Task> initializeAutoVotingAsync,
            Action loadAvailableYears,
            Func<Task> refreshPredictionRacesAsync,
            Func<Task> refreshWin5RacesAsync,
            Func<Task> refreshAutoVotingRacesAsync)
        {
            // Null checks run at construction, so a missing delegate fails when the object is
            // built rather than on the first call. The methods below can then invoke without
            // checks.
            _initializePredictionAsync = initializePredictionAsync ?? throw new ArgumentNullException(nameof(initializePredictionAsync));
            _initializeWin5Async = initializeWin5Async ?? throw new ArgumentNullException(nameof(initializeWin5Async));
            _initializeAutoVotingAsync = initializeAutoVotingAsync ?? throw new ArgumentNullException(nameof(initializeAutoVotingAsync));
            _loadAvailableYears = loadAvailableYears ?? throw new ArgumentNullException(nameof(loadAvailableYears));
            _refreshPredictionRacesAsync = refreshPredictionRacesAsync ?? throw new ArgumentNullException(nameof(refreshPredictionRacesAsync));
            _refreshWin5RacesAsync = refreshWin5RacesAsync ?? throw new ArgumentNullException(nameof(refreshWin5RacesAsync));
            _refreshAutoVotingRacesAsync = refreshAutoVotingRacesAsync ?? throw new ArgumentNullException(nameof(refreshAutoVotingRacesAsync));
        }

        /// <summary>
        /// The Task is passed through without await. An exception the delegate throws before
        /// returning its Task reaches the caller immediately, and later faults surface when the
        /// caller awaits.
        /// </summary>
        internal Task InitializePredictionAsync() => _initializePredictionAsync();

        internal Task InitializeWin5Async() => _initializeWin5Async();

        internal Task InitializeAutoVotingAsync() => _initializeAutoVotingAsync();

        /// <summary>
        /// This is the only synchronous entry. It runs to completion on the calling thread.
        /// </summary>
        internal void LoadAvailableYears() => _loadAvailableYears();

        internal Task RefreshPredictionRacesAsync() => _refreshPredictionRacesAsync();

        internal Task RefreshWin5RacesAsync() => _refreshWin5RacesAsync();

        internal Task RefreshAutoVotingRacesAsync() => _refreshAutoVotingRacesAsync();
    }
}
