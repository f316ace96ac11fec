/*
 * Holds the tray panel's dependencies and callbacks in one object; every member is required and
 * init-only, so all of them are set once at construction.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Interop;
using DORDEDOR.Tray;
using DORDEDOR.Views;
namespace DORDEDOR.Views
{
    public sealed class TrayPanelActions
    {
        public required PerfSampler Sampler { get; init; }
        public required FullCostMeasurement Measurement { get; init; }
        /// <summary>
        /// Called for the current mpv processes at each use rather than holding a list fixed at
        /// construction.
        /// </summary>
        public required Func<IReadOnlyList<Process>> MpvProcesses { get; init; }
        public required System.Action MeasureRequested { get; init; }
        public required System.Action<bool> AboutPerfRequested { get; init; }
        public required System.Action<TrayMenuCommand> Invoke { get; init; }
        public required System.Action<DockEdge> DockEdgeRequested { get; init; }
    }
}
