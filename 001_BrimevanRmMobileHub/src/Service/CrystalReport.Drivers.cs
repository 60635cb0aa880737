using System;
using System.Collections.Generic;

namespace Brimevan.Rm.MobileHub.Service
{
    public sealed partial class CrystalReport : ICrystalReport, IDisposable
    {
        /// <summary>
        /// Ports that ask the user for input.
        /// </summary>
        private static readonly string[] AskingPorts = { "PORTPROMPT:", "FILE:", "SHRFAX:" };

        private static void AddDrivers(dynamic report, HashSet<string> drivers)
        {
            dynamic database = null;
            dynamic tables = null;
            try
            {
                database = report.Database;
                tables = database.Tables;
                int l = tables.Count;
                // The collection is indexed from 1, so the loop runs 1..Count inclusive; starting
                // at 0 would fail on the first item.
                for (int i = 1; i <= l; i++)
                {
                    dynamic table = tables.Item(i);
                    try
                    {
                        _ = drivers.Add((string)table.DllName);
                    }
                    finally
                    {
                        // Each table is released in its own finally, so an item whose DllName read
                        // fails is still released and the loop stops there.
                        Release(table);
                    }
                }
            }
            finally
            {
                // Released in reverse order of acquisition; a null left by a failed fetch is
                // passed as is.
                Release(tables);
                Release(database);
            }
        }

        /// <summary>Подотчёт для отложенного выполнения</summary>
        /// <param name="Name">Имя подотчёта</param>
        /// <param name="Left">Левая позиция для печати</param>
        /// <param name="Linked">Привязан</param>
        public sealed record OnDemandSubreport(string Name, int Left, bool Linked);
    }
}
