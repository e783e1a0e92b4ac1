/*
 * Lists every performance counter registered with the server's PerformanceCounters singleton. It
 * looks each one up by name and copies its name and its current values dictionary into the model.
 */
using System.Collections.Generic;

using Codice.CM.Server;

using WebAdmin.Monitor.Models;

namespace WebAdmin.Monitor.Controllers.PerformanceCounters
{
    public static class PerformanceCountersModelBuilder
    {
        internal static PerformanceCountersModel Build()
        {
            PerformanceCountersModel model = new PerformanceCountersModel();

            model.AvailablePerformanceCounters = new List<PerformanceCounter>();

            var list = Codice.CM.Server.PerformanceCounters.Get().List();

            foreach (string name in list)
            {
                PerformanceCounter pm = new PerformanceCounter();
                pm.Name = name;

                // Each counter is fetched again by a name returned from List, in the order List
                // gives.
                IPerformanceCounter counter = Codice.CM.Server.PerformanceCounters.Get().Find(name);

                pm.Values = counter.GetValues();

                model.AvailablePerformanceCounters.Add(pm);
            }

            return model;
        }
    }
}
