/*
 * Collects the driver DLL names of a report's database tables into a caller's set, walking
 * late-bound report objects and releasing each one it obtains.
 */
using System;
using System.Collections.Generic;

namespace Brimevan.Rm.MobileHub.Service
{
    public sealed partial class CrystalReport : ICrystalReport, IDisposable
    {
        private static readonly string[] AskingPorts = { "PORTPROMPT:", "FILE:", "SHRFAX:" };

        private static void AddDrivers(dynamic report, HashSet<string> drivers)
        {
            // Declared before the try so the finally block can release whatever was obtained
            // before a failure; either may still be null there.
            dynamic database = null;
            dynamic tables = null;
            try
            {
                database = report.Database;
                tables = database.Tables;
                int count = tables.Count;
                // Item is indexed from 1 through Count inclusive.
                for (int i = 1; i <= count; i++)
                {
                    dynamic table = tables.Item(i);
                    try
                    {
                        // The set ignores duplicates, so a driver shared by several tables is
                        // recorded once.
                        _ = drivers.Add((string)table.DllName);
                    }
                    finally
                    {
                        // Runs even if the cast or Add throws, so each table is released before
                        // the next.
                        Release(table);
                    }
                }
            }
            finally
            {
                Release(tables);
                Release(database);
            }
        }

        /// <summary>A subreport shown on demand</summary>
        /// <param name="Name">The subreport's name</param>
        /// <param name="Left">Its left position when printed</param>
        /// <param name="Linked">Whether it is linked</param>
        public sealed record OnDemandSubreport(string Name, int Left, bool Linked);
    }
}
