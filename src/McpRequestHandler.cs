/*
 * Runs queued actions on the thread where Revit calls this external event handler. Producers add
 * actions to TaskQueue, and each Execute call drains them in order within a time slice. Exceptions
 * thrown by an action are swallowed, so one failing action cannot stop the rest.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using Autodesk.Revit.UI;

namespace RevitMcpAddin
{
    public class McpRequestHandler : IExternalEventHandler
    {
        /// <summary>
        /// ConcurrentQueue lets other threads enqueue while Execute dequeues, with no explicit
        /// locking.
        /// </summary>
        public ConcurrentQueue<Action<UIApplication>> TaskQueue { get; } = new ConcurrentQueue<Action<UIApplication>>();

        public void Execute(UIApplication app)
        {
            // Pump queued commands until the queue is empty or the time slice is used up
            Stopwatch sw = Stopwatch.StartNew();
            int itemsProcessed = 0;

            while (TaskQueue.TryDequeue(out var action))
            {
                try
                {
                    action?.Invoke(app);
                }
                catch (Exception)
                {
                    // Tasks should catch their own exceptions and write to TCS/results
                }
                itemsProcessed++;

                // After 150ms with work still pending, yield control back to Revit
                // and re-raise the event so the remaining tasks run in a later call.
                if (itemsProcessed >= 1 && sw.ElapsedMilliseconds >= 150 && !TaskQueue.IsEmpty)
                {
                    try
                    {
                        // Raising the event again schedules another Execute call, so the actions
                        // still queued when the loop breaks are run later.
                        App.CurrentExternalEvent?.Raise();
                    }
                    catch { }
                    break;
                }
            }
        }

        public string GetName() => "MCP Request Handler";
    }
}
