/*
 * Shows log entries from an ILogViewer as colored text runs in a scrolling document. Entries
 * arriving on any thread are put into a concurrent queue, and an Interlocked flag lets only one
 * flush be waiting on the dispatcher at a time. That flush drains the whole queue into runs and,
 * when AutoScroll is on, scrolls to the end. AutoScroll follows the user: it stays on only while
 * the view sits at the bottom. Subscriptions are made by InjectViewerModel and removed by
 * UnsubscribeViewerModel or when the dispatcher starts shutting down.
 */
using RaceAbsLogging;
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace RaceAbsViewMvvm.UserControls
{
    /// <summary>
    /// Interaction logic for InformationViewer.xaml
    /// </summary>
    public partial class InformationViewer : UserControl
    {
        /// <summary>
        /// True while the view is scrolled to the bottom; user scrolling in
        /// ScrollViewerObj_ScrollChanged recomputes it.
        /// </summary>
        private bool AutoScroll = true;
        private readonly ConcurrentQueue<Log> _pendingLogs = new ConcurrentQueue<Log>();
        private ILogViewer logViewer;
        /// <summary>
        /// 0 when no flush is waiting on the dispatcher, 1 when one is; changed only through
        /// Interlocked.
        /// </summary>
        private int _logFlushQueued;

        public InformationViewer()
        {
            InitializeComponent();
            Unloaded += InformationViewer_Unloaded;
            Dispatcher.ShutdownStarted += Dispatcher_ShutdownStarted;
            this.DataContext = this;
        }

        /// <summary>
        /// Each handler is removed before it is added, so injecting the same viewer again does not
        /// subscribe it twice.
        /// </summary>
        public void InjectViewerModel(ILogViewer viewer)
        {
            logViewer = viewer;
            logViewer.DumpItemLogs -= LogViewer_DumpItemLogs;
            logViewer.DumpItemLogs += LogViewer_DumpItemLogs;

            logViewer.ClearView -= LogViewer_ClearView;
            logViewer.ClearView += LogViewer_ClearView;
        }

        public void UnsubscribeViewerModel(ILogViewer viewer)
        {
            viewer.DumpItemLogs -= LogViewer_DumpItemLogs;
            viewer.ClearView -= LogViewer_ClearView;
            logViewer = null;
            // The dispatcher no longer holds the control once its page is done with it.
            Dispatcher.ShutdownStarted -= Dispatcher_ShutdownStarted;
        }

        private void LogViewer_ClearView(object sender, EventArgs e)
        {
            // The clearing is posted to the dispatcher so it runs on the control's thread,
            // whatever thread raised ClearView.
            Dispatcher.BeginInvoke((System.Action)(() =>
            {
                DataItemResult.Inlines.Clear();
                if (AutoScroll)
                {
                    ScrollViewerObj.ScrollToEnd();
                }
            }));
        }

        /// <summary>
        /// So einfach wie möglich. Alle Subscriptions trennen bevor das Fenster geschlossen wird, auch der Dispatcher.
        /// </summary>
        private void Dispatcher_ShutdownStarted(object sender, EventArgs e)
        {
            // The handler detaches itself first, then drops the viewer subscriptions, so a closing
            // window leaves no event holding this control.
            Dispatcher.ShutdownStarted -= Dispatcher_ShutdownStarted;
            // Sicherheitsabbau
            if (logViewer != null)
            {
                logViewer.DumpItemLogs -= LogViewer_DumpItemLogs;
                logViewer.ClearView -= LogViewer_ClearView;
            }
            // Unloaded-Handler abmelden
            Unloaded -= InformationViewer_Unloaded;
        }

        /// <summary>
        /// Nichts anfassen
        /// </summary>
        private void InformationViewer_Unloaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Picks the color by level: Debug blue, Error and Fatal red, Warn orange, Info green; any
        /// other level keeps the initial blue.
        /// </summary>
        private Run GetRun(Log log)
        {
            SolidColorBrush brush = Brushes.Blue;
            switch (log.Type)
            {
                case LogLevel.Debug:
                    brush = Brushes.Blue;
                    break;
                case LogLevel.Error:
                case LogLevel.Fatal:
                    brush = Brushes.Red;
                    break;
                case LogLevel.Warn:
                    brush = Brushes.Orange;
                    break;
                case LogLevel.Info:
                    brush = Brushes.Green;
                    break;
            }

            Run run = new Run
            {
                Foreground = brush,
                Text = log.Time + " -- " + log.Message + Environment.NewLine
            };

            //Tuned Font
            FormattedLog tuned = log as FormattedLog;

            // A FormattedLog overrides the defaults with its own brush and font size, is drawn
            // bold italic, and its text loses the time prefix.
            if (tuned != null)
            {
                run.FontSize = tuned.Font.Size;
                run.FontStyle = FontStyles.Italic;
                run.FontWeight = FontWeights.Bold;
                run.Foreground = tuned.Brush;
                run.Text = log.Message + Environment.NewLine;
            }

            return run;
        }

        private void LogViewer_DumpItemLogs(object sender, LogEvent e)
        {
            _pendingLogs.Enqueue(e.LogObject);

            // Ensure that only ONE flush operation runs at a time to avoid UI lockups
            if (Interlocked.CompareExchange(ref _logFlushQueued, 1, 0) == 0)
            {
                // CompareExchange sets the flag from 0 to 1 and returns the old value, so only the
                // caller that saw 0 posts a flush; later callers just enqueue and their entries
                // are taken by the flush already waiting.
                Dispatcher.BeginInvoke((System.Action)(() =>
                {
                    // The flag is cleared before draining, so an entry queued during the drain is
                    // either taken by this loop or posts a new flush; none is left behind.
                    Interlocked.Exchange(ref _logFlushQueued, 0);

                    while (_pendingLogs.TryDequeue(out var log))
                    {
                        DataItemResult.Inlines.Add(GetRun(log));
                    }

                    if (AutoScroll)
                    {
                        ScrollViewerObj.ScrollToEnd();
                    }
                }));
            }
        }

        private void ScrollViewerObj_ScrollChanged(object sender, ScrollChangedEventArgs evt)
        {
            // ExtentHeightChange of 0 means the user scrolled rather than content growing, so
            // AutoScroll becomes whether the offset is at the bottom.
            if (evt.ExtentHeightChange == 0)
                AutoScroll = ScrollViewerObj.VerticalOffset == ScrollViewerObj.ScrollableHeight;

            // When content grew and AutoScroll is on, the view jumps to the new end.
            if (AutoScroll && evt.ExtentHeightChange != 0)
            {
                ScrollViewerObj.ScrollToVerticalOffset(ScrollViewerObj.ExtentHeight);
            }
        }
    }
}
